/*
 * Transaction signature row with its own id and a nullable TransferTime.
 */
namespace Entities.Entities
{
    public partial class TransactionsSignature
    {
        public int TransactionSignatureId { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
