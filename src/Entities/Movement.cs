/*
 * Movement row keyed by a Guid MovementId, which EF Core fills on add when it is left empty. Style
 * is required, because StyleId is non-nullable. The two delivery-detail references are separate
 * nullable relationships configured in AppDbContext. Discount and Sn rows link back through their
 * required MovementId.
 */
namespace Entities.Entities
{
    public partial class Movement
    {
        public Guid MovementId { get; set; }
        public int StoreId { get; set; }
        public int? RelatedStoreId { get; set; }
        public int? CreateStoreId { get; set; }
        public int StyleId { get; set; }
        public Guid? RelatedClientId { get; set; }
        public int? ReceiptId { get; set; }
        public int? InventoryId { get; set; }
        public Guid? DeliveryDocumentDetailsId { get; set; }
        public Guid? EntranceGoodsDeliveryDetailId { get; set; }
        public Guid? EntranceGoodsOrderDetailId { get; set; }
        public decimal? NetRowValueVatIncluded { get; set; }
        public decimal? RowDiscountValue { get; set; }
        public DateTime? ModifyTime { get; set; }
        public DateTime? TransferredTime { get; set; }
        public virtual Style Style { get; set; } = null!;
        public virtual ICollection<MovementDiscount> MovementDiscounts { get; set; } = new List<MovementDiscount>();
        public virtual ICollection<MovementSn> MovementSns { get; set; } = new List<MovementSn>();
    }
}
