/*
 * Plain data holder carrying only the integer B2bpriceListId, with no logic.
 */
namespace Dtos
{
    public class B2bpriceListDto
    {
        public int B2bpriceListId { get; set; }
    }
}
