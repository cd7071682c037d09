/*
 * Holds an integer StoreVisitorId and an optional ModifyTime.
 */
namespace Dtos
{
    public class StoreVisitorDto
    {
        public int StoreVisitorId { get; set; }
        public DateTime? ModifyTime { get; set; }
    }
}
