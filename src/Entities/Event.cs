/*
 * Event row keyed by EventId, found by EF Core's naming convention.
 */
namespace Entities.Entities
{
    public partial class Event
    {
        public int EventId { get; set; }
    }
}
