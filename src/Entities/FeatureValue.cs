/*
 * Feature value keyed by FeatureValueId, found by convention; Value may be null.
 */
namespace Entities.Entities
{
    public partial class FeatureValue
    {
        public int FeatureValueId { get; set; }
        public string? Value { get; set; }
    }
}
