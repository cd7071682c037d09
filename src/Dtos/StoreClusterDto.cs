/*
 * Holds two integer keys, StoreClusterId and ClusterCategoryId.
 */
namespace Dtos
{
    public class StoreClusterDto
    {
        public int StoreClusterId { get; set; }
        public int ClusterCategoryId { get; set; }
    }
}
