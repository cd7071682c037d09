/*
 * Plain data holder carrying only the integer EventId, with no logic.
 */
namespace Dtos
{
    public class EventDto
    {
        public int EventId { get; set; }
    }
}
