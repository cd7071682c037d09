/*
 * Plain data holder carrying only the integer ColorId, with no logic.
 */
namespace Dtos
{
    public class ColorDto
    {
        public int ColorId { get; set; }
    }
}
