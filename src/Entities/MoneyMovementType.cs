/*
 * Money movement type keyed by MoneyMovementTypeId, found by the naming convention.
 */
namespace Entities.Entities
{
    public partial class MoneyMovementType
    {
        public int MoneyMovementTypeId { get; set; }
    }
}
