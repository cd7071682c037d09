/*
 * Product supplier row, mapped from its DTO only, never sent out.
 */
namespace Entities.Entities
{
    public partial class ProductSupplier
    {
        public int ProductSupplierId { get; set; }
    }
}
