/*
 * B2B price list keyed by B2bpriceListId, found by the naming convention.
 */
namespace Entities.Entities
{
    public partial class B2bpriceList
    {
        public int B2bpriceListId { get; set; }
    }
}
