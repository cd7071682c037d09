/*
 * Purchase order type row, downloaded as small table number 53.
 */
namespace Entities.Entities
{
    public partial class PurchaseOrderType
    {
        public int PurchaseOrderTypeId { get; set; }
    }
}
