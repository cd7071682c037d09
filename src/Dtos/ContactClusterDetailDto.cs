/*
 * Holds ContactClusterDetailId and ContactClusterId, plus optional LastUpdateTime and TransferTime
 * values.
 */
namespace Dtos
{
    public class ContactClusterDetailDto
    {
        public int ContactClusterDetailId { get; set; }
        public int ContactClusterId { get; set; }
        public DateTime? LastUpdateTime { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
