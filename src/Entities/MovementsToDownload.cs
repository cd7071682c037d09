/*
 * Download-list row keyed by the movement's Guid, so each movement appears at most once.
 */
namespace Entities.Entities
{
    public partial class MovementsToDownload
    {
        public Guid MovementId { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
