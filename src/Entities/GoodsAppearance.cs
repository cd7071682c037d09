/*
 * Goods appearance keyed by GoodAppearanceId, named in AppDbContext because it differs from the
 * class name.
 */
namespace Entities.Entities
{
    public partial class GoodsAppearance
    {
        public int GoodAppearanceId { get; set; }
        public string? Name { get; set; }
    }
}
