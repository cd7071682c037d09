/*
 * Style row under a purchase order product; StyleId is required, while the parent
 * PurchaseOrderProductId may be null.
 */
namespace Entities.Entities
{
    public partial class PurchaseOrderStyle
    {
        public int PurchaseOrderStyleId { get; set; }
        public Guid PurchaseOrderStyleGuid { get; set; }
        public int? PurchaseOrderProductId { get; set; }
        public int StyleId { get; set; }
        public virtual PurchaseOrderProduct? PurchaseOrderProduct { get; set; }
    }
}
