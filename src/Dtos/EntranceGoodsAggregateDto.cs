/*
 * Bundles one DeliveryDocumentDto and one EntranceGoodDto with flat lists of detail rows, serial
 * rows, distributions, movements and discounts, instead of nesting them.
 */
namespace Dtos
{
    public class EntranceGoodsAggregateDto
    {
        /// <summary>
        /// Every member is nullable and uninitialized, so a new instance holds nulls; rows in the
        /// lists relate only through their own id properties.
        /// </summary>
        public DeliveryDocumentDto? DeliveryDocument { get; set; }
        public List<DeliveryDocumentDetailDto>? DeliveryDocumentDetails { get; set; }
        public List<DeliveryDocumentSnDto>? DeliveryDocumentSns { get; set; }
        public EntranceGoodDto? EntranceGood { get; set; }
        public List<EntranceGoodsDistributionDto>? EntranceGoodsDistributions { get; set; }
        public List<EntranceGoodsOrderDetailDto>? EntranceGoodsOrderDetails { get; set; }
        public List<EntranceGoodsOrderSnDto>? EntranceGoodsOrderSns { get; set; }
        public List<MovementDto>? Movements { get; set; }
        public List<MovementSnDto>? MovementSns { get; set; }
        public List<MovementDiscountDto>? MovementDiscounts { get; set; }
    }
}
