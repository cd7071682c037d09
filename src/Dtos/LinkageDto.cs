/*
 * Plain data holder carrying only the integer LinkageId, with no logic.
 */
namespace Dtos
{
    public class LinkageDto
    {
        public int LinkageId { get; set; }
    }
}
