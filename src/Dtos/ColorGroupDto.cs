/*
 * Plain data holder carrying only the integer ColorGroupId, with no logic.
 */
namespace Dtos
{
    public class ColorGroupDto
    {
        public int ColorGroupId { get; set; }
    }
}
