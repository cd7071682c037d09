/*
 * Holds two integer keys, InventoryContainerId and InventoryId.
 */
namespace Dtos
{
    public class InventoryContainerDto
    {
        public int InventoryContainerId { get; set; }
        public int InventoryId { get; set; }
    }
}
