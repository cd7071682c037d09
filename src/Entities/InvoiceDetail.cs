/*
 * Invoice line keyed by InvoiceDetailId, which belongs to an invoice through the required
 * InvoiceId.
 */
namespace Entities.Entities
{
    public partial class InvoiceDetail
    {
        public int InvoiceDetailId { get; set; }
        public int InvoiceId { get; set; }
        public virtual ICollection<Movement> Movements { get; set; } = new List<Movement>();
    }
}
