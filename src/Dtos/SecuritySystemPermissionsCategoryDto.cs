/*
 * Plain data holder carrying only the integer CategoryId, with no logic.
 */
namespace Dtos
{
    public class SecuritySystemPermissionsCategoryDto
    {
        public int CategoryId { get; set; }
    }
}
