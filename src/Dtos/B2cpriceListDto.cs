/*
 * Plain data holder carrying only the integer B2cpriceListId, with no logic.
 */
namespace Dtos
{
    public class B2cpriceListDto
    {
        public int B2cpriceListId { get; set; }
    }
}
