/*
 * Invoice keyed by InvoiceId, with contact Guid, StoreId, store and state strings, emission and
 * transfer dates, and detail rows.
 */
namespace Dtos
{
    public class InvoiceDto
    {
        public int InvoiceId { get; set; }
        public Guid? ContactId { get; set; }
        public int StoreId { get; set; }
        public string? InvoiceStore { get; set; }
        public string? InvoiceState { get; set; }
        public DateTime? InvoiceEmissionDate { get; set; }
        public DateTime? TransferTime { get; set; }
        /// <summary>
        /// Null until assigned; each InvoiceDetailDto also carries its own InvoiceId.
        /// </summary>
        public List<InvoiceDetailDto>? InvoiceDetails { get; set; }
    }
}
