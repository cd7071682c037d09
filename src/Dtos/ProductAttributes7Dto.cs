/*
 * Pairs an integer ProductAttribute7Id with an optional Name string.
 */
namespace Dtos
{
    public class ProductAttributes7Dto
    {
        public int ProductAttribute7Id { get; set; }
        public string? Name { get; set; }
    }
}
