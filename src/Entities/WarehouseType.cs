/*
 * Warehouse type row, mapped from its DTO only, never sent out.
 */
namespace Entities.Entities
{
    public partial class WarehouseType
    {
        public int WarehouseTypeId { get; set; }
    }
}
