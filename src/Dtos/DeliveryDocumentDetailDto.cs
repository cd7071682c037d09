/*
 * Detail row keyed by a Guid, with a DeliveryDocumentId Guid, an optional StyleId, and three
 * nested child lists.
 */
namespace Dtos
{
    public class DeliveryDocumentDetailDto
    {
        public Guid DeliveryDocumentDetailsId { get; set; }
        public Guid DeliveryDocumentId { get; set; }
        public int? StyleId { get; set; }
        /// <summary>
        /// All three lists default to null, not empty, so callers must null-check before iterating.
        /// </summary>
        public List<DeliveryDocumentSnDto>? DeliveryDocumentSns { get; set; }
        public List<MovementDto>? MovementDeliveryDocumentDetails { get; set; }
        public List<MovementDto>? MovementEntranceGoodsDeliveryDetails { get; set; }
    }
}
