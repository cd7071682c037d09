/*
 * Price list detail row for one product; ExternalCode holds the head-office PriceListDetailId as
 * text.
 */
namespace Entities.Entities
{
    public partial class PriceListsDetail
    {
        public int PriceListDetailId { get; set; }
        public string ProductId { get; set; } = null!;
        public string? ExternalCode { get; set; }
    }
}
