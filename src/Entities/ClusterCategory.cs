/*
 * Cluster category keyed by ClusterCategoryId, found by convention; Code and Name are nullable.
 */
namespace Entities.Entities
{
    public partial class ClusterCategory
    {
        public int ClusterCategoryId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
    }
}
