/*
 * Receipt keyed by ReceiptId, with StoreId, an optional day-close Guid, total and discount
 * amounts, transfer time, and four nested lists.
 */
namespace Dtos
{
    public class ReceiptDto
    {
        public int ReceiptId { get; set; }
        public int StoreId { get; set; }
        public Guid? StoreDayCloseId { get; set; }
        /// <summary>
        /// Nullable decimals, so a missing amount stays null and is not treated as 0.
        /// </summary>
        public decimal? TotalAmount { get; set; }
        public decimal? DiscountValue { get; set; }
        public DateTime? TransferredTime { get; set; }
        /// <summary>
        /// All four lists start null; callers must check before iterating.
        /// </summary>
        public List<MovementDto>? Movements { get; set; }
        public List<ReceiptPaymentDto>? ReceiptPayments { get; set; }
        public List<ReceiptDiscountDto>? ReceiptDiscounts { get; set; }
        public List<InvoiceDto>? Invoices { get; set; }
    }
}
