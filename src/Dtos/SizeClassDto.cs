/*
 * Plain data holder carrying only the integer SizeClassId, with no logic.
 */
namespace Dtos
{
    public class SizeClassDto
    {
        public int SizeClassId { get; set; }
    }
}
