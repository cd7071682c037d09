namespace Entities.Entities
{
    public partial class ReceiptDiscount
    {
        // The code names this type only through Receipt.ReceiptDiscounts (Include, Count): key and parent link only.
        public int ReceiptDiscountId { get; set; }
        public int ReceiptId { get; set; }
        public virtual Receipt? Receipt { get; set; }
    }
}
