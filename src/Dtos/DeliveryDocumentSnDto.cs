/*
 * Holds an integer DeliveryDocumentSnid and an optional DeliveryDocumentDetailsId Guid.
 */
namespace Dtos
{
    public class DeliveryDocumentSnDto
    {
        public int DeliveryDocumentSnid { get; set; }
        public Guid? DeliveryDocumentDetailsId { get; set; }
    }
}
