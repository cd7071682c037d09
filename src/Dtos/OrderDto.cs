/*
 * Order keyed by OrderId, with an optional received state, store and contact ids, timestamps, and
 * nested action and detail lists.
 */
namespace Dtos
{
    public class OrderDto
    {
        public int OrderId { get; set; }
        public int? ReceivedState { get; set; }
        public int? CreateStoreId { get; set; }
        public int? DeliveryStoreId { get; set; }
        public Guid? CreateContactId { get; set; }
        public DateTime? ModifyTime { get; set; }
        public DateTime? TransferTime { get; set; }
        /// <summary>
        /// Both lists start null; each child row carries its own OrderId, which nothing here ties
        /// to the parent.
        /// </summary>
        public List<OrderActionDto>? OrderActions { get; set; }
        public List<OrderDetailDto>? OrderDetails { get; set; }
    }
}
