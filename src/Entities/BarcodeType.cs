/*
 * Barcode type keyed by BarcodeTypeId and mapped to the BarcodeTypes table.
 */
namespace Entities.Entities
{
    public partial class BarcodeType
    {
        public int BarcodeTypeId { get; set; }
    }
}
