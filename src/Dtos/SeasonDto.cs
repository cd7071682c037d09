/*
 * Pairs an integer SeasonId with an optional Name string.
 */
namespace Dtos
{
    public class SeasonDto
    {
        public int SeasonId { get; set; }
        public string? Name { get; set; }
    }
}
