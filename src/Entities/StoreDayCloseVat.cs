/*
 * VAT row of one day close, linked by the Guid StoreDayCloseId.
 */
namespace Entities.Entities
{
    public partial class StoreDayCloseVat
    {
        public int StoreDayCloseVatId { get; set; }
        public Guid StoreDayCloseId { get; set; }
    }
}
