/*
 * Delivery line keyed by DeliveryDocumentDetailsId, as set in AppDbContext. Its Sn rows and its
 * two movement collections are bound there to their own foreign keys on the dependent rows.
 */
namespace Entities.Entities
{
    public partial class DeliveryDocumentDetail
    {
        public Guid DeliveryDocumentDetailsId { get; set; }
        public Guid DeliveryDocumentId { get; set; }
        public int? StyleId { get; set; }
        public virtual ICollection<DeliveryDocumentSn> DeliveryDocumentSns { get; set; } = new List<DeliveryDocumentSn>();
        public virtual ICollection<Movement> MovementDeliveryDocumentDetails { get; set; } = new List<Movement>();
        public virtual ICollection<Movement> MovementEntranceGoodsDeliveryDetails { get; set; } = new List<Movement>();
    }
}
