/*
 * Partial entity class in Entities.Entities holding the integer AlternativeAddressId.
 */
namespace Entities.Entities
{
    public partial class AlternativeAddress
    {
        public int AlternativeAddressId { get; set; }
    }
}
