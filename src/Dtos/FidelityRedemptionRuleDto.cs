/*
 * Plain data holder carrying only the integer FidelityRedemptionRuleId, with no logic.
 */
namespace Dtos
{
    public class FidelityRedemptionRuleDto
    {
        public int FidelityRedemptionRuleId { get; set; }
    }
}
