/*
 * Price list keyed by PriceListId, found by convention; Code may be null.
 */
namespace Entities.Entities
{
    public partial class PriceList
    {
        public int PriceListId { get; set; }
        public string? Code { get; set; }
    }
}
