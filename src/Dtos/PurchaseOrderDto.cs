/*
 * Purchase order with both an int id and a Guid, store and state ids, times, a BuyerPlanDto and
 * product lines.
 */
namespace Dtos
{
    public class PurchaseOrderDto
    {
        public int PurchaseOrderId { get; set; }
        public Guid PurchaseOrderGuid { get; set; }
        public int StoreId { get; set; }
        public int? PurchaseOrderStateId { get; set; }
        public int? BuyerPlanId { get; set; }
        /// <summary>
        /// Non-nullable, so an unset value is DateTime.MinValue rather than null, unlike
        /// TransferTime.
        /// </summary>
        public DateTime ModifyTime { get; set; }
        public DateTime? TransferTime { get; set; }
        public BuyerPlanDto? BuyerPlan { get; set; }
        /// <summary>
        /// Null until assigned; each product row holds a nullable PurchaseOrderId of its own.
        /// </summary>
        public List<PurchaseOrderProductDto>? PurchaseOrderProducts { get; set; }
    }
}
