/*
 * Holds an integer TransactionId and an optional TransferTime.
 */
namespace Dtos
{
    public class FidelityTransactionDto
    {
        public int TransactionId { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
