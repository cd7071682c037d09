/*
 * Holds PriceListDetailId, a ProductId string initialized to null!, and an optional ExternalCode.
 */
namespace Dtos
{
    public class PriceListsDetailDto
    {
        public int PriceListDetailId { get; set; }
        public string ProductId { get; set; } = null!;
        public string? ExternalCode { get; set; }
    }
}
