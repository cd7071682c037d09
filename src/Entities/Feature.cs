/*
 * Feature row keyed by FeatureId, found by convention; Name may be null.
 */
namespace Entities.Entities
{
    public partial class Feature
    {
        public int FeatureId { get; set; }
        public string? Name { get; set; }
    }
}
