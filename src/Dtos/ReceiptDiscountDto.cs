/*
 * Holds two integer keys, ReceiptDiscountId and ReceiptId.
 */
namespace Dtos
{
    public class ReceiptDiscountDto
    {
        public int ReceiptDiscountId { get; set; }
        public int ReceiptId { get; set; }
    }
}
