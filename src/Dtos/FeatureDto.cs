/*
 * Pairs an integer FeatureId with an optional Name string.
 */
namespace Dtos
{
    public class FeatureDto
    {
        public int FeatureId { get; set; }
        public string? Name { get; set; }
    }
}
