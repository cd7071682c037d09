/*
 * Plain data holder carrying only the integer TileMenuCategoryId, with no logic.
 */
namespace Dtos
{
    public class TileMenuCategoryDto
    {
        public int TileMenuCategoryId { get; set; }
    }
}
