/*
 * Tile menu category row, mapped from its DTO only, never sent out.
 */
namespace Entities.Entities
{
    public partial class TileMenuCategory
    {
        public int TileMenuCategoryId { get; set; }
    }
}
