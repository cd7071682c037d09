/*
 * Holds a MovementId Guid and an optional TransferTime.
 */
namespace Dtos
{
    public class MovementsToDownloadDto
    {
        public Guid MovementId { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
