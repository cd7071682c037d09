/*
 * Plain data holder carrying only the integer CountryVatRuleId, with no logic.
 */
namespace Dtos
{
    public class CountryVatRuleDto
    {
        public int CountryVatRuleId { get; set; }
    }
}
