/*
 * Holds an integer StoreDayCloseVatId and a Guid StoreDayCloseId.
 */
namespace Dtos
{
    public class StoreDayCloseVatDto
    {
        public int StoreDayCloseVatId { get; set; }
        public Guid StoreDayCloseId { get; set; }
    }
}
