/*
 * Linkage row keyed by LinkageId, found by EF Core's naming convention.
 */
namespace Entities.Entities
{
    public partial class Linkage
    {
        public int LinkageId { get; set; }
    }
}
