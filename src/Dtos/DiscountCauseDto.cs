/*
 * Pairs an integer DiscountCauseId with an optional Name string.
 */
namespace Dtos
{
    public class DiscountCauseDto
    {
        public int DiscountCauseId { get; set; }
        public string? Name { get; set; }
    }
}
