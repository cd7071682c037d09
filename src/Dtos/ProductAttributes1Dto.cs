/*
 * Pairs an integer ProductAttribute1Id with an optional Name string.
 */
namespace Dtos
{
    public class ProductAttributes1Dto
    {
        public int ProductAttribute1Id { get; set; }
        public string? Name { get; set; }
    }
}
