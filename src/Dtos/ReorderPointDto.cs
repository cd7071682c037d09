/*
 * Holds an integer ReorderPointId and an optional ModifyTime.
 */
namespace Dtos
{
    public class ReorderPointDto
    {
        public int ReorderPointId { get; set; }
        public DateTime? ModifyTime { get; set; }
    }
}
