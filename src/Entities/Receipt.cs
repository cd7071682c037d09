/*
 * Receipt for a store, optionally tied to a day close by Guid, with total and discount amounts and
 * its child rows.
 */
namespace Entities.Entities
{
    public partial class Receipt
    {
        public int ReceiptId { get; set; }
        public int StoreId { get; set; }
        public Guid? StoreDayCloseId { get; set; }
        public decimal? TotalAmount { get; set; }
        public decimal? DiscountValue { get; set; }
        public DateTime? TransferredTime { get; set; }
        /// <summary>
        /// These three lists start empty rather than null, so code can enumerate or add to them at
        /// once.
        /// </summary>
        public virtual ICollection<Movement> Movements { get; set; } = new List<Movement>();
        public virtual ICollection<ReceiptPayment> ReceiptPayments { get; set; } = new List<ReceiptPayment>();
        public virtual ICollection<ReceiptDiscount> ReceiptDiscounts { get; set; } = new List<ReceiptDiscount>();
    }
}
