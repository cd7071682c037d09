/*
 * Keyed by a Barcode string initialized to null!, plus optional ModifyTime.
 */
namespace Dtos
{
    public class StyleBarcodeDto
    {
        public string Barcode { get; set; } = null!;
        public DateTime? ModifyTime { get; set; }
    }
}
