/*
 * Holds an integer EntranceGoodsOrderSnid and an optional EntranceGoodsOrderDetailId Guid.
 */
namespace Dtos
{
    public class EntranceGoodsOrderSnDto
    {
        public int EntranceGoodsOrderSnid { get; set; }
        public Guid? EntranceGoodsOrderDetailId { get; set; }
    }
}
