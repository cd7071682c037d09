/*
 * Order detail keyed by OrderDetailId, which requires its OrderId.
 */
namespace Entities.Entities
{
    public partial class OrderDetail
    {
        public int OrderDetailId { get; set; }
        public int OrderId { get; set; }
    }
}
