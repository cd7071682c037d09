/*
 * Detail row of a store order, linked by a required StoreOrderId.
 */
namespace Entities.Entities
{
    public partial class StoreOrderDetail
    {
        public int StoreOrderDetailId { get; set; }
        public int StoreOrderId { get; set; }
    }
}
