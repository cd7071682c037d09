/*
 * Pairs an integer CauseGroupId with an optional Name string.
 */
namespace Dtos
{
    public class CauseGroupDto
    {
        public int CauseGroupId { get; set; }
        public string? Name { get; set; }
    }
}
