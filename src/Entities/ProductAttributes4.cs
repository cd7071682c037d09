/*
 * Product attribute 4 lookup: an int id and optional name, downloaded as table 76.
 */
namespace Entities.Entities
{
    public partial class ProductAttributes4
    {
        public int ProductAttribute4Id { get; set; }
        public string? Name { get; set; }
    }
}
