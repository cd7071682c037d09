/*
 * POS payment type keyed by PosPaymentTypeId, found by convention; Name may be null.
 */
namespace Entities.Entities
{
    public partial class PosPaymentType
    {
        public int PosPaymentTypeId { get; set; }
        public string? Name { get; set; }
    }
}
