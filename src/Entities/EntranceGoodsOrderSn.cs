/*
 * Sn row keyed by EntranceGoodsOrderSnid, whose order-detail link is optional.
 */
namespace Entities.Entities
{
    public partial class EntranceGoodsOrderSn
    {
        public int EntranceGoodsOrderSnid { get; set; }
        public Guid? EntranceGoodsOrderDetailId { get; set; }
    }
}
