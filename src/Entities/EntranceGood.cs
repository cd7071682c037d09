/*
 * Entrance of goods keyed by EntranceGoodsId, named in AppDbContext because the convention would
 * expect EntranceGoodId. The nullable DeliveryDocumentId pairs with DeliveryDocument.EntranceGoods
 * by convention. Order details require EntranceGoodsId.
 */
namespace Entities.Entities
{
    public partial class EntranceGood
    {
        public Guid EntranceGoodsId { get; set; }
        public Guid? DeliveryDocumentId { get; set; }
        public int StoreId { get; set; }
        public int? SourceStoreId { get; set; }
        public int? SourceSupplierId { get; set; }
        public DateTime? CertifyTime { get; set; }
        public DateTime? ReceiveTime { get; set; }
        public DateTime? TransferTime { get; set; }
        public DateTime? DeleteTime { get; set; }
        public virtual DeliveryDocument? DeliveryDocument { get; set; }
        public virtual ICollection<EntranceGoodsOrderDetail> EntranceGoodsOrderDetails { get; set; } = new List<EntranceGoodsOrderDetail>();
    }
}
