/*
 * Product attribute 6 lookup: an int id and optional name, downloaded as table 78.
 */
namespace Entities.Entities
{
    public partial class ProductAttributes6
    {
        public int ProductAttribute6Id { get; set; }
        public string? Name { get; set; }
    }
}
