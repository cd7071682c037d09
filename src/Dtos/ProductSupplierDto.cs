/*
 * Plain data holder carrying only the integer ProductSupplierId, with no logic.
 */
namespace Dtos
{
    public class ProductSupplierDto
    {
        public int ProductSupplierId { get; set; }
    }
}
