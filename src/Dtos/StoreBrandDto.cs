/*
 * Plain data holder carrying only the integer StoreBrandId, with no logic.
 */
namespace Dtos
{
    public class StoreBrandDto
    {
        public int StoreBrandId { get; set; }
    }
}
