/*
 * Product attribute 5 lookup: an int id and optional name, downloaded as table 77.
 */
namespace Entities.Entities
{
    public partial class ProductAttributes5
    {
        public int ProductAttribute5Id { get; set; }
        public string? Name { get; set; }
    }
}
