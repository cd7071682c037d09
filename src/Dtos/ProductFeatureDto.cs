/*
 * Plain data holder carrying only the integer ProductFeatureId, with no logic.
 */
namespace Dtos
{
    public class ProductFeatureDto
    {
        public int ProductFeatureId { get; set; }
    }
}
