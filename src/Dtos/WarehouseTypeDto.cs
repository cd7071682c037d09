/*
 * Plain data holder carrying only the integer WarehouseTypeId, with no logic.
 */
namespace Dtos
{
    public class WarehouseTypeDto
    {
        public int WarehouseTypeId { get; set; }
    }
}
