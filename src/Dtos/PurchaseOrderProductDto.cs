/*
 * Product line with an int id and a Guid, an optional order id and ProductId, and nested style
 * rows.
 */
namespace Dtos
{
    public class PurchaseOrderProductDto
    {
        public int PurchaseOrderProductId { get; set; }
        public Guid PurchaseOrderProductGuid { get; set; }
        public int? PurchaseOrderId { get; set; }
        public string? ProductId { get; set; }
        /// <summary>
        /// Defaults to null, not to an empty list.
        /// </summary>
        public List<PurchaseOrderStyleDto>? PurchaseOrderStyles { get; set; }
    }
}
