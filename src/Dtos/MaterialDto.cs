/*
 * Pairs an integer MaterialId with an optional Name string.
 */
namespace Dtos
{
    public class MaterialDto
    {
        public int MaterialId { get; set; }
        public string? Name { get; set; }
    }
}
