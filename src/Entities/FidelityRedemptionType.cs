/*
 * Redemption type keyed by FidelityRedemptionTypeId, found by convention; Name may be null.
 */
namespace Entities.Entities
{
    public partial class FidelityRedemptionType
    {
        public int FidelityRedemptionTypeId { get; set; }
        public string? Name { get; set; }
    }
}
