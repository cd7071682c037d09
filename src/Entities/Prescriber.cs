/*
 * Prescriber keyed by PrescriberId, found by convention; StoreId is optional.
 */
namespace Entities.Entities
{
    public partial class Prescriber
    {
        public int PrescriberId { get; set; }
        public int? StoreId { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
