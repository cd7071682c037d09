/*
 * Product attribute 0 lookup: an int id and optional name, downloaded as table 72.
 */
namespace Entities.Entities
{
    public partial class ProductAttributes0
    {
        public int ProductAttribute0Id { get; set; }
        public string? Name { get; set; }
    }
}
