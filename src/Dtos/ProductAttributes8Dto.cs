/*
 * Pairs an integer ProductAttribute8Id with an optional Name string.
 */
namespace Dtos
{
    public class ProductAttributes8Dto
    {
        public int ProductAttribute8Id { get; set; }
        public string? Name { get; set; }
    }
}
