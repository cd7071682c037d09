/*
 * Color group keyed by ColorGroupId, found by the naming convention.
 */
namespace Entities.Entities
{
    public partial class ColorGroup
    {
        public int ColorGroupId { get; set; }
    }
}
