/*
 * Pairs an integer GoodAppearanceId with an optional Name string.
 */
namespace Dtos
{
    public class GoodsAppearanceDto
    {
        public int GoodAppearanceId { get; set; }
        public string? Name { get; set; }
    }
}
