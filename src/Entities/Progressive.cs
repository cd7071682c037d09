/*
 * Per-store progressive row, mapped out to its DTO only.
 */
namespace Entities.Entities
{
    public partial class Progressive
    {
        public int ProgressiveId { get; set; }
        public int StoreId { get; set; }
    }
}
