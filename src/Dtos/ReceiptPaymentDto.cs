/*
 * Holds two integer keys, ReceiptPaymentId and ReceiptId.
 */
namespace Dtos
{
    public class ReceiptPaymentDto
    {
        public int ReceiptPaymentId { get; set; }
        public int ReceiptId { get; set; }
    }
}
