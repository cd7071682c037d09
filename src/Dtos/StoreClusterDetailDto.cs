/*
 * Holds a long StoreClusterDetailId plus integer StoreClusterId and StoreId.
 */
namespace Dtos
{
    public class StoreClusterDetailDto
    {
        public long StoreClusterDetailId { get; set; }
        public int StoreClusterId { get; set; }
        public int StoreId { get; set; }
    }
}
