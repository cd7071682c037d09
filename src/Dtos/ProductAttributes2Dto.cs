/*
 * Pairs an integer ProductAttribute2Id with an optional Name string.
 */
namespace Dtos
{
    public class ProductAttributes2Dto
    {
        public int ProductAttribute2Id { get; set; }
        public string? Name { get; set; }
    }
}
