/*
 * Plain data holder carrying only the integer AccountantKeyCategoryId, nothing else.
 */
namespace Dtos
{
    public class AccountantKeysCategoryDto
    {
        public int AccountantKeyCategoryId { get; set; }
    }
}
