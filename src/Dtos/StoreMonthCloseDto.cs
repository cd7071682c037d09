/*
 * Holds StoreMonthCloseId, StoreId and an optional TransferTime.
 */
namespace Dtos
{
    public class StoreMonthCloseDto
    {
        public int StoreMonthCloseId { get; set; }
        public int StoreId { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
