/*
 * Product attribute 1 lookup: an int id and optional name, downloaded as table 73.
 */
namespace Entities.Entities
{
    public partial class ProductAttributes1
    {
        public int ProductAttribute1Id { get; set; }
        public string? Name { get; set; }
    }
}
