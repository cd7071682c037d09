/*
 * Plain data holder carrying only the integer TileMenuStyleId, with no logic.
 */
namespace Dtos
{
    public class TileMenuStyleDto
    {
        public int TileMenuStyleId { get; set; }
    }
}
