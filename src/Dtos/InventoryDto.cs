/*
 * Inventory keyed by InventoryId, with optional TransferTime and two nested lists that start out
 * null.
 */
namespace Dtos
{
    public class InventoryDto
    {
        public int InventoryId { get; set; }
        public DateTime? TransferTime { get; set; }
        public List<InventoryDetailDto>? InventoryDetails { get; set; }
        public List<InventoryContainerDto>? InventoryContainers { get; set; }
    }
}
