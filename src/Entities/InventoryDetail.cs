/*
 * Inventory detail keyed by InventoryDetailId, which requires its InventoryId.
 */
namespace Entities.Entities
{
    public partial class InventoryDetail
    {
        public int InventoryDetailId { get; set; }
        public int InventoryId { get; set; }
    }
}
