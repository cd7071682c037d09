/*
 * Money movement keyed by MoneyMovementId, with a required StoreId.
 */
namespace Entities.Entities
{
    public partial class MoneyMovement
    {
        public int MoneyMovementId { get; set; }
        public int StoreId { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
