/*
 * Pairs an integer PurchaseOrderStateId with an optional Code string.
 */
namespace Dtos
{
    public class PurchaseOrderStateDto
    {
        public int PurchaseOrderStateId { get; set; }
        public string? Code { get; set; }
    }
}
