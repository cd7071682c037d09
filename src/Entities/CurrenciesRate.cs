/*
 * Currency rate with a composite key of CurrencyId plus RefCurrencyId, set in AppDbContext.
 */
namespace Entities.Entities
{
    public partial class CurrenciesRate
    {
        public int CurrencyId { get; set; }
        public int RefCurrencyId { get; set; }
    }
}
