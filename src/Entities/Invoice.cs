/*
 * Invoice keyed by InvoiceId. StoreId is required, while ContactId is nullable, so an invoice may
 * have no contact. InvoiceDetails link back through each detail's required InvoiceId.
 */
namespace Entities.Entities
{
    public partial class Invoice
    {
        public int InvoiceId { get; set; }
        public Guid? ContactId { get; set; }
        public int StoreId { get; set; }
        public string? InvoiceStore { get; set; }
        public string? InvoiceState { get; set; }
        public DateTime? InvoiceEmissionDate { get; set; }
        public DateTime? TransferTime { get; set; }
        public virtual ICollection<InvoiceDetail> InvoiceDetails { get; set; } = new List<InvoiceDetail>();
    }
}
