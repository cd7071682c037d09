/*
 * Order keyed by OrderId. CreateContact is bound to the nullable CreateContactId in AppDbContext
 * with no inverse collection, so it is optional. OrderActions and OrderDetails link back through
 * each child's required OrderId.
 */
namespace Entities.Entities
{
    public partial class Order
    {
        public int OrderId { get; set; }
        public int? ReceivedState { get; set; }
        public int? CreateStoreId { get; set; }
        public int? DeliveryStoreId { get; set; }
        public Guid? CreateContactId { get; set; }
        public DateTime? ModifyTime { get; set; }
        public DateTime? TransferTime { get; set; }
        public virtual Contact? CreateContact { get; set; }
        public virtual ICollection<OrderAction> OrderActions { get; set; } = new List<OrderAction>();
        public virtual ICollection<OrderDetail> OrderDetails { get; set; } = new List<OrderDetail>();
    }
}
