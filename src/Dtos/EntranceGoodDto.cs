/*
 * Goods-entrance record keyed by EntranceGoodsId, with store and source ids, optional timestamps,
 * its DeliveryDocumentDto and order detail rows.
 */
namespace Dtos
{
    public class EntranceGoodDto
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
        /// <summary>
        /// Object reference that may sit beside the DeliveryDocumentId Guid; nothing here keeps the
        /// two in step, so whoever fills one should set both.
        /// </summary>
        public DeliveryDocumentDto? DeliveryDocument { get; set; }
        public List<EntranceGoodsOrderDetailDto>? EntranceGoodsOrderDetails { get; set; }
    }
}
