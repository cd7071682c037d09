/*
 * Plain data holder carrying only the integer PurchaseOrderTypeId, with no logic.
 */
namespace Dtos
{
    public class PurchaseOrderTypeDto
    {
        public int PurchaseOrderTypeId { get; set; }
    }
}
