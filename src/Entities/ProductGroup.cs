/*
 * Product group row, downloaded as small table number 37.
 */
namespace Entities.Entities
{
    public partial class ProductGroup
    {
        public int ProductGroupId { get; set; }
    }
}
