/*
 * Plain data holder carrying only the integer MoneyMovementTypeId, with no logic.
 */
namespace Dtos
{
    public class MoneyMovementTypeDto
    {
        public int MoneyMovementTypeId { get; set; }
    }
}
