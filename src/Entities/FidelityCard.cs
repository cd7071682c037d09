/*
 * Fidelity card whose key, ContactId, is also its required link to Contact.
 */
namespace Entities.Entities
{
    public partial class FidelityCard
    {
        public Guid ContactId { get; set; }
    }
}
