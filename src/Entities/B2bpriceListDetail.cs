/*
 * B2B price list detail row, mapped to B2BPriceListDetails, whose non-nullable B2bpriceListId is
 * required.
 */
namespace Entities.Entities
{
    public partial class B2bpriceListDetail
    {
        public int B2bpriceListDetailId { get; set; }
        public int B2bpriceListId { get; set; }
    }
}
