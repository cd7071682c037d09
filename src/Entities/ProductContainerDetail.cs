/*
 * One style in a product container; ProductContainerId and the ProductContainer navigation name
 * the same parent.
 */
namespace Entities.Entities
{
    public partial class ProductContainerDetail
    {
        public int ProductContainerRowId { get; set; }
        public int ProductContainerId { get; set; }
        public int StyleId { get; set; }
        public virtual ProductContainer? ProductContainer { get; set; }
    }
}
