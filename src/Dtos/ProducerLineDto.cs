/*
 * Pairs an integer ProducerLineId with an optional ExternalCode string.
 */
namespace Dtos
{
    public class ProducerLineDto
    {
        public int ProducerLineId { get; set; }
        public string? ExternalCode { get; set; }
    }
}
