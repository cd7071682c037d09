/*
 * Plain data holder carrying only the integer StoreProducerLineId, with no logic.
 */
namespace Dtos
{
    public class StoreProducerLineDto
    {
        public int StoreProducerLineId { get; set; }
    }
}
