/*
 * Cause group keyed by CauseGroupId and mapped to the CauseGroups table.
 */
namespace Entities.Entities
{
    public partial class CauseGroup
    {
        public int CauseGroupId { get; set; }
        public string? Name { get; set; }
    }
}
