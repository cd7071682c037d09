/*
 * Product feature row, mapped from its DTO only, never sent out.
 */
namespace Entities.Entities
{
    public partial class ProductFeature
    {
        public int ProductFeatureId { get; set; }
    }
}
