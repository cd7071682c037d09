/*
 * Purchase order for a store with optional state and buyer plan, owning product rows that in turn
 * own style rows.
 */
namespace Entities.Entities
{
    public partial class PurchaseOrder
    {
        public int PurchaseOrderId { get; set; }
        /// <summary>
        /// A DTO mapped in never sets the int PurchaseOrderId, while this Guid comes across by
        /// name.
        /// </summary>
        public Guid PurchaseOrderGuid { get; set; }
        public int StoreId { get; set; }
        public int? PurchaseOrderStateId { get; set; }
        public int? BuyerPlanId { get; set; }
        public DateTime ModifyTime { get; set; }
        public DateTime? TransferTime { get; set; }
        public virtual PurchaseOrderState? PurchaseOrderState { get; set; }
        public virtual ICollection<PurchaseOrderProduct> PurchaseOrderProducts { get; set; } = new List<PurchaseOrderProduct>();
    }
}
