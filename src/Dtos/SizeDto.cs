/*
 * Plain data holder carrying only the integer SizeId, with no logic.
 */
namespace Dtos
{
    public class SizeDto
    {
        public int SizeId { get; set; }
    }
}
