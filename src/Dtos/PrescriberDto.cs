/*
 * Holds PrescriberId, an optional StoreId and an optional TransferTime.
 */
namespace Dtos
{
    public class PrescriberDto
    {
        public int PrescriberId { get; set; }
        public int? StoreId { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
