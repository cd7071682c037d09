/*
 * Plain data holder carrying only the integer StoreLayoutId, with no logic.
 */
namespace Dtos
{
    public class StoreLayoutDto
    {
        public int StoreLayoutId { get; set; }
    }
}
