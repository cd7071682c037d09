/*
 * Size class row, downloaded as table 14, just before Sizes.
 */
namespace Entities.Entities
{
    public partial class SizeClass
    {
        public int SizeClassId { get; set; }
    }
}
