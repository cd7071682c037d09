/*
 * Movement discount keyed by a Guid, which requires its parent MovementId.
 */
namespace Entities.Entities
{
    public partial class MovementDiscount
    {
        public Guid MovementDiscountId { get; set; }
        public Guid MovementId { get; set; }
    }
}
