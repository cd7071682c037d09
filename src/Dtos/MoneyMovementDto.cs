/*
 * Holds MoneyMovementId, StoreId and an optional TransferTime.
 */
namespace Dtos
{
    public class MoneyMovementDto
    {
        public int MoneyMovementId { get; set; }
        public int StoreId { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
