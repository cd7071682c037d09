/*
 * Plain data holder carrying only the integer AccountTypeId, with no logic.
 */
namespace Dtos
{
    public class AccountTypeDto
    {
        public int AccountTypeId { get; set; }
    }
}
