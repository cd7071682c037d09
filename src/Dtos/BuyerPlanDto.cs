namespace Dtos
{
    public class BuyerPlanDto
    {
        public int BuyerPlanId { get; set; }
        // The server sends these with the plan; the client only clears them before saving the plan row.
        public List<object>? BuyerPlanProducts { get; set; }
        public List<object>? BuyerPlanStores { get; set; }
        public List<PurchaseOrderDto>? PurchaseOrders { get; set; }
    }
}
