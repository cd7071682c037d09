/*
 * Order detail of an entrance of goods, which requires EntranceGoodsId. Movements link back
 * through their nullable EntranceGoodsOrderDetailId.
 */
namespace Entities.Entities
{
    public partial class EntranceGoodsOrderDetail
    {
        public Guid EntranceGoodsOrderDetailId { get; set; }
        public Guid EntranceGoodsId { get; set; }
        public int StyleId { get; set; }
        public virtual ICollection<Movement> Movements { get; set; } = new List<Movement>();
    }
}
