/*
 * Seasonality row, downloaded as table 18, just before Seasons.
 */
namespace Entities.Entities
{
    public partial class Seasonality
    {
        public int SeasonalityId { get; set; }
    }
}
