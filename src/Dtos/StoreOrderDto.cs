/*
 * Store order with id, optional creating store, and received, certify and transferred timestamps.
 */
namespace Dtos
{
    public class StoreOrderDto
    {
        public int StoreOrderId { get; set; }
        public int? CreateStoreId { get; set; }
        public DateTime? ReceivedTime { get; set; }
        public DateTime? StoreCertifyTime { get; set; }
        public DateTime? TransferredTime { get; set; }
    }
}
