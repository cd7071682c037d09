/*
 * Product attribute 2 lookup: an int id and optional name, downloaded as table 74.
 */
namespace Entities.Entities
{
    public partial class ProductAttributes2
    {
        public int ProductAttribute2Id { get; set; }
        public string? Name { get; set; }
    }
}
