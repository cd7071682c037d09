/*
 * Product row of a purchase order, tied to it by the nullable PurchaseOrderId and navigation, and
 * holding its own style rows.
 */
namespace Entities.Entities
{
    public partial class PurchaseOrderProduct
    {
        public int PurchaseOrderProductId { get; set; }
        public Guid PurchaseOrderProductGuid { get; set; }
        public int? PurchaseOrderId { get; set; }
        public string? ProductId { get; set; }
        public virtual PurchaseOrder? PurchaseOrder { get; set; }
        public virtual ICollection<PurchaseOrderStyle> PurchaseOrderStyles { get; set; } = new List<PurchaseOrderStyle>();
    }
}
