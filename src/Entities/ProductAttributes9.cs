/*
 * Product attribute 9 lookup: an int id and optional name, downloaded as table 81.
 */
namespace Entities.Entities
{
    public partial class ProductAttributes9
    {
        public int ProductAttribute9Id { get; set; }
        public string? Name { get; set; }
    }
}
