/*
 * Composition row keyed by CompositionId, found by the naming convention.
 */
namespace Entities.Entities
{
    public partial class Composition
    {
        public int CompositionId { get; set; }
    }
}
