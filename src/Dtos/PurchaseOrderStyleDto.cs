namespace Dtos
{
    public class PurchaseOrderStyleDto
    {
        public int PurchaseOrderStyleId { get; set; }
        public Guid PurchaseOrderStyleGuid { get; set; }
        public int? PurchaseOrderProductId { get; set; }
        public int StyleId { get; set; }
        // Sent by the server with the style; the client only clears them before saving the style row.
        public List<EntranceGoodsOrderDetailDto>? EntranceGoodsOrderDetails { get; set; }
        public List<MovementDto>? Movements { get; set; }
    }
}
