/*
 * Holds StoreYearCloseId, StoreId and an optional TransferTime.
 */
namespace Dtos
{
    public class StoreYearCloseDto
    {
        public int StoreYearCloseId { get; set; }
        public int StoreId { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
