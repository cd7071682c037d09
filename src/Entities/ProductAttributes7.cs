/*
 * Product attribute 7 lookup: an int id and optional name, downloaded as table 79.
 */
namespace Entities.Entities
{
    public partial class ProductAttributes7
    {
        public int ProductAttribute7Id { get; set; }
        public string? Name { get; set; }
    }
}
