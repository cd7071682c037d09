/*
 * Pairs an integer ProductAttribute9Id with an optional Name string.
 */
namespace Dtos
{
    public class ProductAttributes9Dto
    {
        public int ProductAttribute9Id { get; set; }
        public string? Name { get; set; }
    }
}
