/*
 * Layout keyed by LayoutId, found by convention; LastUpdateTime may be null.
 */
namespace Entities.Entities
{
    public partial class Layout
    {
        public int LayoutId { get; set; }
        public DateTime? LastUpdateTime { get; set; }
    }
}
