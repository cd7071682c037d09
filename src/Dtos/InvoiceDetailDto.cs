/*
 * Holds two integer keys, InvoiceDetailId and InvoiceId.
 */
namespace Dtos
{
    public class InvoiceDetailDto
    {
        public int InvoiceDetailId { get; set; }
        public int InvoiceId { get; set; }
    }
}
