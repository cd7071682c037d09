/*
 * Delivery document keyed by a Guid, which EF Core fills on add when it is left empty. Details
 * refer back through a required DeliveryDocumentId. Entrances of goods use a nullable one, so an
 * entrance may exist without a document.
 */
namespace Entities.Entities
{
    public partial class DeliveryDocument
    {
        public Guid DeliveryDocumentId { get; set; }
        public int StoreId { get; set; }
        public int? DestinationStoreId { get; set; }
        public DateTime? CertifyTime { get; set; }
        public DateTime? ReceiveTime { get; set; }
        public DateTime? TransferTime { get; set; }
        public DateTime? DeleteTime { get; set; }
        public DateTime? LastUpdateTime { get; set; }
        public virtual ICollection<DeliveryDocumentDetail> DeliveryDocumentDetails { get; set; } = new List<DeliveryDocumentDetail>();
        public virtual ICollection<EntranceGood> EntranceGoods { get; set; } = new List<EntranceGood>();
    }
}
