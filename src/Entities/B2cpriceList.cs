/*
 * B2C price list, mapped to the B2CPriceLists table, keyed by B2cpriceListId.
 */
namespace Entities.Entities
{
    public partial class B2cpriceList
    {
        public int B2cpriceListId { get; set; }
    }
}
