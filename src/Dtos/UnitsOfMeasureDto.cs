/*
 * Plain data holder carrying only the integer UnitOfMeasureId, with no logic.
 */
namespace Dtos
{
    public class UnitsOfMeasureDto
    {
        public int UnitOfMeasureId { get; set; }
    }
}
