/*
 * Fidelity card type keyed by a Guid, which EF Core generates on add when left empty.
 */
namespace Entities.Entities
{
    public partial class FidelityCardType
    {
        public Guid FidelityCardTypeId { get; set; }
        public string? Name { get; set; }
    }
}
