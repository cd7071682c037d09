/*
 * Holds two integer keys, CurrencyId and RefCurrencyId, and no rate value.
 */
namespace Dtos
{
    public class CurrenciesRateDto
    {
        public int CurrencyId { get; set; }
        public int RefCurrencyId { get; set; }
    }
}
