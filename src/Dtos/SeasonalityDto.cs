/*
 * Plain data holder carrying only the integer SeasonalityId, with no logic.
 */
namespace Dtos
{
    public class SeasonalityDto
    {
        public int SeasonalityId { get; set; }
    }
}
