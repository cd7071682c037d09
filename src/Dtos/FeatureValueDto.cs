/*
 * Pairs an integer FeatureValueId with an optional Value string.
 */
namespace Dtos
{
    public class FeatureValueDto
    {
        public int FeatureValueId { get; set; }
        public string? Value { get; set; }
    }
}
