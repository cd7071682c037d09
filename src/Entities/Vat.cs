/*
 * VAT row, downloaded as table 12, just before CountryVats.
 */
namespace Entities.Entities
{
    public partial class Vat
    {
        public int VatId { get; set; }
    }
}
