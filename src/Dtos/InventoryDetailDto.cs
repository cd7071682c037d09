/*
 * Holds two integer keys, InventoryDetailId and InventoryId.
 */
namespace Dtos
{
    public class InventoryDetailDto
    {
        public int InventoryDetailId { get; set; }
        public int InventoryId { get; set; }
    }
}
