/*
 * Plain data holder carrying only the integer OrderTypeId, with no logic.
 */
namespace Dtos
{
    public class OrderTypeDto
    {
        public int OrderTypeId { get; set; }
    }
}
