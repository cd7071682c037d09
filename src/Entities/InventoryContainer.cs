/*
 * Inventory container keyed by InventoryContainerId, which requires its InventoryId.
 */
namespace Entities.Entities
{
    public partial class InventoryContainer
    {
        public int InventoryContainerId { get; set; }
        public int InventoryId { get; set; }
    }
}
