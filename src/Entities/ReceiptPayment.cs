namespace Entities.Entities
{
    public partial class ReceiptPayment
    {
        // The code names this type only through Receipt.ReceiptPayments (Include, Count): key and parent link only.
        public int ReceiptPaymentId { get; set; }
        public int ReceiptId { get; set; }
        public virtual Receipt? Receipt { get; set; }
    }
}
