/*
 * Plain data holder carrying only the integer ProductTypeId, with no logic.
 */
namespace Dtos
{
    public class ProductTypeDto
    {
        public int ProductTypeId { get; set; }
    }
}
