/*
 * Reorder point row carrying an optional last modify time.
 */
namespace Entities.Entities
{
    public partial class ReorderPoint
    {
        public int ReorderPointId { get; set; }
        public DateTime? ModifyTime { get; set; }
    }
}
