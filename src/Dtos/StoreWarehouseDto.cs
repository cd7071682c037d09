/*
 * Plain data holder carrying only the integer StoreWarehouseId, with no logic.
 */
namespace Dtos
{
    public class StoreWarehouseDto
    {
        public int StoreWarehouseId { get; set; }
    }
}
