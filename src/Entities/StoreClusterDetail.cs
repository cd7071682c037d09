/*
 * Puts a store in a store cluster; its own id is a long.
 */
namespace Entities.Entities
{
    public partial class StoreClusterDetail
    {
        public long StoreClusterDetailId { get; set; }
        public int StoreClusterId { get; set; }
        public int StoreId { get; set; }
    }
}
