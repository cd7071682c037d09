/*
 * Month close for a store, mapped out only, with nullable TransferTime.
 */
namespace Entities.Entities
{
    public partial class StoreMonthClose
    {
        public int StoreMonthCloseId { get; set; }
        public int StoreId { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
