/*
 * Holds two integers, ProgressiveId and StoreId, both defaulting to 0.
 */
namespace Dtos
{
    public class ProgressiveDto
    {
        public int ProgressiveId { get; set; }
        public int StoreId { get; set; }
    }
}
