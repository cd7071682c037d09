/*
 * Plain data holder carrying only the integer CurrencyId, with no logic.
 */
namespace Dtos
{
    public class CurrencyDto
    {
        public int CurrencyId { get; set; }
    }
}
