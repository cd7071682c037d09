/*
 * Pairs an integer PromotionTypeId with an optional Name string.
 */
namespace Dtos
{
    public class PromotionTypeDto
    {
        public int PromotionTypeId { get; set; }
        public string? Name { get; set; }
    }
}
