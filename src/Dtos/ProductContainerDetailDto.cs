/*
 * Holds three integer keys: ProductContainerRowId, ProductContainerId and StyleId.
 */
namespace Dtos
{
    public class ProductContainerDetailDto
    {
        public int ProductContainerRowId { get; set; }
        public int ProductContainerId { get; set; }
        public int StyleId { get; set; }
    }
}
