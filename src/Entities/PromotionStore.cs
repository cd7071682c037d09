/*
 * Links a promotion to a store by PromotionId and StoreId.
 */
namespace Entities.Entities
{
    public partial class PromotionStore
    {
        public int PromotionId { get; set; }
        public int StoreId { get; set; }
    }
}
