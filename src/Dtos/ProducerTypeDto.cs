/*
 * Plain data holder carrying only the integer ProducerTypeId, with no logic.
 */
namespace Dtos
{
    public class ProducerTypeDto
    {
        public int ProducerTypeId { get; set; }
    }
}
