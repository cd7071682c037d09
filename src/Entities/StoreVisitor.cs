/*
 * Store visitor row with an optional last modify time.
 */
namespace Entities.Entities
{
    public partial class StoreVisitor
    {
        public int StoreVisitorId { get; set; }
        public DateTime? ModifyTime { get; set; }
    }
}
