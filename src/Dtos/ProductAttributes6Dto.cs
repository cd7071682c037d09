/*
 * Pairs an integer ProductAttribute6Id with an optional Name string.
 */
namespace Dtos
{
    public class ProductAttributes6Dto
    {
        public int ProductAttribute6Id { get; set; }
        public string? Name { get; set; }
    }
}
