/*
 * Purchase order state lookup with a code, downloaded as table 58.
 */
namespace Entities.Entities
{
    public partial class PurchaseOrderState
    {
        public int PurchaseOrderStateId { get; set; }
        public string? Code { get; set; }
    }
}
