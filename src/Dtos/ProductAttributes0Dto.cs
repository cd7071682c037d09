/*
 * Pairs an integer ProductAttribute0Id with an optional Name string.
 */
namespace Dtos
{
    public class ProductAttributes0Dto
    {
        public int ProductAttribute0Id { get; set; }
        public string? Name { get; set; }
    }
}
