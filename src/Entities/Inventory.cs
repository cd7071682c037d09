/*
 * Inventory keyed by InventoryId. Its details and containers each carry a required InventoryId,
 * which EF Core pairs with these two collections by convention.
 */
namespace Entities.Entities
{
    public partial class Inventory
    {
        public int InventoryId { get; set; }
        public DateTime? TransferTime { get; set; }
        public virtual ICollection<InventoryDetail> InventoryDetails { get; set; } = new List<InventoryDetail>();
        public virtual ICollection<InventoryContainer> InventoryContainers { get; set; } = new List<InventoryContainer>();
    }
}
