/*
 * Currency row keyed by CurrencyId, found by EF Core's naming convention.
 */
namespace Entities.Entities
{
    public partial class Currency
    {
        public int CurrencyId { get; set; }
    }
}
