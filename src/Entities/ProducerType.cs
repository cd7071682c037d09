/*
 * Producer type row, mapped from its DTO and downloaded as small table 11.
 */
namespace Entities.Entities
{
    public partial class ProducerType
    {
        public int ProducerTypeId { get; set; }
    }
}
