/*
 * Order detail keyed by a Guid, with EntranceGoodsId, StyleId and an optional, initially null
 * Movements list.
 */
namespace Dtos
{
    public class EntranceGoodsOrderDetailDto
    {
        public Guid EntranceGoodsOrderDetailId { get; set; }
        public Guid EntranceGoodsId { get; set; }
        public int StyleId { get; set; }
        public List<MovementDto>? Movements { get; set; }
    }
}
