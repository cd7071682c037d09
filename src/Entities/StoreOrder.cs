/*
 * Store order with an optional creating store, three nullable milestone times and its detail rows,
 * which start as an empty list.
 */
namespace Entities.Entities
{
    public partial class StoreOrder
    {
        public int StoreOrderId { get; set; }
        public int? CreateStoreId { get; set; }
        public DateTime? ReceivedTime { get; set; }
        public DateTime? StoreCertifyTime { get; set; }
        public DateTime? TransferredTime { get; set; }
        public virtual ICollection<StoreOrderDetail> StoreOrderDetails { get; set; } = new List<StoreOrderDetail>();
    }
}
