/*
 * Pairs an integer PriceListId with an optional Code string.
 */
namespace Dtos
{
    public class PriceListDto
    {
        public int PriceListId { get; set; }
        public string? Code { get; set; }
    }
}
