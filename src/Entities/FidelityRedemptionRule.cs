/*
 * Redemption rule keyed by FidelityRedemptionRuleId, found by the naming convention.
 */
namespace Entities.Entities
{
    public partial class FidelityRedemptionRule
    {
        public int FidelityRedemptionRuleId { get; set; }
    }
}
