/*
 * Season lookup with an optional name, downloaded as table 19.
 */
namespace Entities.Entities
{
    public partial class Season
    {
        public int SeasonId { get; set; }
        public string? Name { get; set; }
    }
}
