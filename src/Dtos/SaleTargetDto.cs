/*
 * Plain data holder carrying only the integer SaleTargetsId, with no logic.
 */
namespace Dtos
{
    public class SaleTargetDto
    {
        public int SaleTargetsId { get; set; }
    }
}
