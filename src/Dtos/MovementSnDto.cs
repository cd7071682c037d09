/*
 * Holds two Guids, MovementSnid and MovementId.
 */
namespace Dtos
{
    public class MovementSnDto
    {
        public Guid MovementSnid { get; set; }
        public Guid MovementId { get; set; }
    }
}
