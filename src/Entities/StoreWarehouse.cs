/*
 * Store warehouse row, downloaded as table 22, right after Stores.
 */
namespace Entities.Entities
{
    public partial class StoreWarehouse
    {
        public int StoreWarehouseId { get; set; }
    }
}
