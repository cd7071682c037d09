/*
 * Delivery document keyed by a Guid, with store ids, five optional timestamps, and nested lists of
 * detail rows and EntranceGoodDto records.
 */
namespace Dtos
{
    public class DeliveryDocumentDto
    {
        public Guid DeliveryDocumentId { get; set; }
        public int StoreId { get; set; }
        public int? DestinationStoreId { get; set; }
        public DateTime? CertifyTime { get; set; }
        public DateTime? ReceiveTime { get; set; }
        public DateTime? TransferTime { get; set; }
        public DateTime? DeleteTime { get; set; }
        public DateTime? LastUpdateTime { get; set; }
        public List<DeliveryDocumentDetailDto>? DeliveryDocumentDetails { get; set; }
        /// <summary>
        /// EntranceGoodDto points back through its DeliveryDocument property, so a filled graph can
        /// loop; any serializer walking it must handle that.
        /// </summary>
        public List<EntranceGoodDto>? EntranceGoods { get; set; }
    }
}
