/*
 * Day close for a store, keyed by a Guid, with the money movements belonging to it, starting as an
 * empty list.
 */
namespace Entities.Entities
{
    public partial class StoreDayClose
    {
        public Guid StoreDayCloseId { get; set; }
        public int StoreId { get; set; }
        public DateTime? TransferTime { get; set; }
        public virtual ICollection<MoneyMovement> MoneyMovements { get; set; } = new List<MoneyMovement>();
    }
}
