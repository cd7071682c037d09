/*
 * Pairs an integer ProductAttribute5Id with an optional Name string.
 */
namespace Dtos
{
    public class ProductAttributes5Dto
    {
        public int ProductAttribute5Id { get; set; }
        public string? Name { get; set; }
    }
}
