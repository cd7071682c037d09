/*
 * Producer row whose ExternalCode holds the head-office ProducerId as text.
 */
namespace Entities.Entities
{
    public partial class Producer
    {
        public int ProducerId { get; set; }
        public string? ExternalCode { get; set; }
    }
}
