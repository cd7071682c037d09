/*
 * Plain data holder carrying only the integer AccountantKeyId, nothing else.
 */
namespace Dtos
{
    public class AccountantKeyDto
    {
        public int AccountantKeyId { get; set; }
    }
}
