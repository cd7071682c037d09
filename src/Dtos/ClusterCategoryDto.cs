/*
 * Holds ClusterCategoryId together with optional Code and Name strings.
 */
namespace Dtos
{
    public class ClusterCategoryDto
    {
        public int ClusterCategoryId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
    }
}
