/*
 * Pairs an integer ProductAttribute4Id with an optional Name string.
 */
namespace Dtos
{
    public class ProductAttributes4Dto
    {
        public int ProductAttribute4Id { get; set; }
        public string? Name { get; set; }
    }
}
