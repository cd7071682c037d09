/*
 * Color row keyed by ColorId, found by EF Core's naming convention.
 */
namespace Entities.Entities
{
    public partial class Color
    {
        public int ColorId { get; set; }
    }
}
