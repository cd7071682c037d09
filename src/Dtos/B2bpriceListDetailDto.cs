/*
 * Holds two integer keys, B2bpriceListDetailId and B2bpriceListId, both defaulting to 0.
 */
namespace Dtos
{
    public class B2bpriceListDetailDto
    {
        public int B2bpriceListDetailId { get; set; }
        public int B2bpriceListId { get; set; }
    }
}
