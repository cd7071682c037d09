/*
 * Country VAT row keyed by CountryVatId, found by the naming convention.
 */
namespace Entities.Entities
{
    public partial class CountryVat
    {
        public int CountryVatId { get; set; }
    }
}
