/*
 * Product attribute 8 lookup: an int id and optional name, downloaded as table 80.
 */
namespace Entities.Entities
{
    public partial class ProductAttributes8
    {
        public int ProductAttribute8Id { get; set; }
        public string? Name { get; set; }
    }
}
