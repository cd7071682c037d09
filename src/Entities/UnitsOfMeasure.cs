/*
 * Unit of measure row, downloaded as small table number 48.
 */
namespace Entities.Entities
{
    public partial class UnitsOfMeasure
    {
        public int UnitOfMeasureId { get; set; }
    }
}
