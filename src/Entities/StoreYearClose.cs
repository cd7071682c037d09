/*
 * Year close for a store, mapped out only, with nullable TransferTime.
 */
namespace Entities.Entities
{
    public partial class StoreYearClose
    {
        public int StoreYearCloseId { get; set; }
        public int StoreId { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
