/*
 * Pairs an integer ReturnProductReasonId with an optional Name string.
 */
namespace Dtos
{
    public class ReturnProductReasonDto
    {
        public int ReturnProductReasonId { get; set; }
        public string? Name { get; set; }
    }
}
