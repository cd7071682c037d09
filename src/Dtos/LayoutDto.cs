/*
 * Holds an integer LayoutId and an optional LastUpdateTime.
 */
namespace Dtos
{
    public class LayoutDto
    {
        public int LayoutId { get; set; }
        public DateTime? LastUpdateTime { get; set; }
    }
}
