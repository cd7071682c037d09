/*
 * Product attribute 3 lookup: an int id and optional name, downloaded as table 75.
 */
namespace Entities.Entities
{
    public partial class ProductAttributes3
    {
        public int ProductAttribute3Id { get; set; }
        public string? Name { get; set; }
    }
}
