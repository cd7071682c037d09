/*
 * Buyer plan keyed by BuyerPlanId and mapped to the BuyerPlans table.
 */
namespace Entities.Entities
{
    public partial class BuyerPlan
    {
        public int BuyerPlanId { get; set; }
    }
}
