/*
 * Pairs an integer CauseId with an optional Name string.
 */
namespace Dtos
{
    public class CauseDto
    {
        public int CauseId { get; set; }
        public string? Name { get; set; }
    }
}
