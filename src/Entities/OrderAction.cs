/*
 * Order action keyed by OrderActionId, which requires its OrderId.
 */
namespace Entities.Entities
{
    public partial class OrderAction
    {
        public int OrderActionId { get; set; }
        public int OrderId { get; set; }
    }
}
