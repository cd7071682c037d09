/*
 * Cause row keyed by CauseId, found by convention; Name may be null.
 */
namespace Entities.Entities
{
    public partial class Cause
    {
        public int CauseId { get; set; }
        public string? Name { get; set; }
    }
}
