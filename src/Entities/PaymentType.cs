/*
 * Payment type keyed by PaymentTypeId, found by convention; Name may be null.
 */
namespace Entities.Entities
{
    public partial class PaymentType
    {
        public int PaymentTypeId { get; set; }
        public string? Name { get; set; }
    }
}
