/*
 * Discount cause keyed by DiscountCauseId, found by convention; Name may be null.
 */
namespace Entities.Entities
{
    public partial class DiscountCause
    {
        public int DiscountCauseId { get; set; }
        public string? Name { get; set; }
    }
}
