/*
 * Country VAT rule keyed by CountryVatRuleId, found by the naming convention.
 */
namespace Entities.Entities
{
    public partial class CountryVatRule
    {
        public int CountryVatRuleId { get; set; }
    }
}
