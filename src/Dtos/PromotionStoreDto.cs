/*
 * Holds two integer keys, PromotionId and StoreId.
 */
namespace Dtos
{
    public class PromotionStoreDto
    {
        public int PromotionId { get; set; }
        public int StoreId { get; set; }
    }
}
