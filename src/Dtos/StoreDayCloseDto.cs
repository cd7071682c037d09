/*
 * Holds a Guid StoreDayCloseId, StoreId and an optional TransferTime.
 */
namespace Dtos
{
    public class StoreDayCloseDto
    {
        public Guid StoreDayCloseId { get; set; }
        public int StoreId { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
