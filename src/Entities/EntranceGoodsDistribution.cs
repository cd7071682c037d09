/*
 * Distribution row keyed by a Guid, whose links to an entrance and a document are both optional.
 */
namespace Entities.Entities
{
    public partial class EntranceGoodsDistribution
    {
        public Guid EntranceGoodsDistributionId { get; set; }
        public Guid? EntranceGoodsId { get; set; }
        public Guid? DeliveryDocumentId { get; set; }
    }
}
