/*
 * Plain data holder carrying only the integer ZoneId, with no logic.
 */
namespace Dtos
{
    public class ZoneDto
    {
        public int ZoneId { get; set; }
    }
}
