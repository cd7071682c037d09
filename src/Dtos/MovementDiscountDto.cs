/*
 * Holds two Guids, MovementDiscountId and MovementId, each defaulting to Guid.Empty.
 */
namespace Dtos
{
    public class MovementDiscountDto
    {
        public Guid MovementDiscountId { get; set; }
        public Guid MovementId { get; set; }
    }
}
