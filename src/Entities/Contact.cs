/*
 * Contact keyed by a Guid ContactId. FidelityCard is its one-to-one dependent, and the card's own
 * key is this same ContactId.
 */
namespace Entities.Entities
{
    public partial class Contact
    {
        public Guid ContactId { get; set; }
        public string? FullName1 { get; set; }
        public string? FullName2 { get; set; }
        public DateTime? LastUpdateTime { get; set; }
        public DateTime? TransferTime { get; set; }
        public virtual FidelityCard? FidelityCard { get; set; }
    }
}
