/*
 * Store producer line row, downloaded as small table number 29.
 */
namespace Entities.Entities
{
    public partial class StoreProducerLine
    {
        public int StoreProducerLineId { get; set; }
    }
}
