/*
 * Movement row keyed by a Guid, with store ids, StyleId, optional links to a client, receipt,
 * inventory and delivery or entrance detail rows, two decimal amounts and timestamps.
 */
namespace Dtos
{
    public class MovementDto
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
        /// <summary>
        /// Both amounts are nullable decimals, so an absent value stays null and is distinct from
        /// 0.
        /// </summary>
        public decimal? NetRowValueVatIncluded { get; set; }
        public decimal? RowDiscountValue { get; set; }
        public DateTime? ModifyTime { get; set; }
        /// <summary>
        /// Named TransferredTime, not TransferTime as in most other records.
        /// </summary>
        public DateTime? TransferredTime { get; set; }
        /// <summary>
        /// Both child lists default to null rather than empty.
        /// </summary>
        public List<MovementDiscountDto>? MovementDiscounts { get; set; }
        public List<MovementSnDto>? MovementSns { get; set; }
    }
}
