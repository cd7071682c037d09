/*
 * Fidelity transaction keyed by TransactionId, as set in AppDbContext, not by convention.
 */
namespace Entities.Entities
{
    public partial class FidelityTransaction
    {
        public int TransactionId { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
