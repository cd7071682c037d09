/*
 * Plain data holder carrying only the integer BankId, with no logic.
 */
namespace Dtos
{
    public class BankDto
    {
        public int BankId { get; set; }
    }
}
