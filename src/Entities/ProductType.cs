/*
 * Product type row, downloaded as small table number 17.
 */
namespace Entities.Entities
{
    public partial class ProductType
    {
        public int ProductTypeId { get; set; }
    }
}
