/*
 * Material keyed by MaterialId, found by convention; Name may be null.
 */
namespace Entities.Entities
{
    public partial class Material
    {
        public int MaterialId { get; set; }
        public string? Name { get; set; }
    }
}
