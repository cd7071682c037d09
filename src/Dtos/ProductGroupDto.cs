/*
 * Plain data holder carrying only the integer ProductGroupId, with no logic.
 */
namespace Dtos
{
    public class ProductGroupDto
    {
        public int ProductGroupId { get; set; }
    }
}
