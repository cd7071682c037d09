/*
 * Tile menu style row, mapped from its DTO only, never sent out.
 */
namespace Entities.Entities
{
    public partial class TileMenuStyle
    {
        public int TileMenuStyleId { get; set; }
    }
}
