/*
 * Store cluster within one cluster category, downloaded as table 67.
 */
namespace Entities.Entities
{
    public partial class StoreCluster
    {
        public int StoreClusterId { get; set; }
        public int ClusterCategoryId { get; set; }
    }
}
