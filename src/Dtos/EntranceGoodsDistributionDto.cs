/*
 * Holds a Guid EntranceGoodsDistributionId plus optional EntranceGoodsId and DeliveryDocumentId
 * Guids.
 */
namespace Dtos
{
    public class EntranceGoodsDistributionDto
    {
        public Guid EntranceGoodsDistributionId { get; set; }
        public Guid? EntranceGoodsId { get; set; }
        public Guid? DeliveryDocumentId { get; set; }
    }
}
