/*
 * Sn row keyed by DeliveryDocumentSnid, whose link to a delivery line is optional.
 */
namespace Entities.Entities
{
    public partial class DeliveryDocumentSn
    {
        public int DeliveryDocumentSnid { get; set; }
        public Guid? DeliveryDocumentDetailsId { get; set; }
    }
}
