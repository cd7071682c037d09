/*
 * Pairs an integer ProducerId with an optional ExternalCode string.
 */
namespace Dtos
{
    public class ProducerDto
    {
        public int ProducerId { get; set; }
        public string? ExternalCode { get; set; }
    }
}
