/*
 * Producer line row; ExternalCode holds the head-office ProducerLineId as text.
 */
namespace Entities.Entities
{
    public partial class ProducerLine
    {
        public int ProducerLineId { get; set; }
        public string? ExternalCode { get; set; }
    }
}
