/*
 * Movement Sn row keyed by a Guid, which requires its parent MovementId.
 */
namespace Entities.Entities
{
    public partial class MovementSn
    {
        public Guid MovementSnid { get; set; }
        public Guid MovementId { get; set; }
    }
}
