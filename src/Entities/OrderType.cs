/*
 * Order type keyed by OrderTypeId, found by EF Core's naming convention.
 */
namespace Entities.Entities
{
    public partial class OrderType
    {
        public int OrderTypeId { get; set; }
    }
}
