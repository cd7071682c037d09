/*
 * Currency division keyed by CurrencyDivisionId, found by the naming convention.
 */
namespace Entities.Entities
{
    public partial class CurrencyDivision
    {
        public int CurrencyDivisionId { get; set; }
    }
}
