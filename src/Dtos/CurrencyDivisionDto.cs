/*
 * Plain data holder carrying only the integer CurrencyDivisionId, with no logic.
 */
namespace Dtos
{
    public class CurrencyDivisionDto
    {
        public int CurrencyDivisionId { get; set; }
    }
}
