/*
 * Barcode row keyed by the barcode string itself, with modify time.
 */
namespace Entities.Entities
{
    public partial class StyleBarcode
    {
        public string Barcode { get; set; } = null!;
        public DateTime? ModifyTime { get; set; }
    }
}
