/*
 * Pairs an integer ProductAttribute3Id with an optional Name string.
 */
namespace Dtos
{
    public class ProductAttributes3Dto
    {
        public int ProductAttribute3Id { get; set; }
        public string? Name { get; set; }
    }
}
