/*
 * Container keyed by ProductContainerId, with store and type ids, modify and transfer times, and a
 * nested list of rows.
 */
namespace Dtos
{
    public class ProductContainerDto
    {
        public int ProductContainerId { get; set; }
        public int StoreId { get; set; }
        public int ProductContainerTypeId { get; set; }
        public DateTime? ModifyTime { get; set; }
        public DateTime? TransferTime { get; set; }
        /// <summary>
        /// Null until assigned; each row repeats ProductContainerId on its own.
        /// </summary>
        public List<ProductContainerDetailDto>? ProductContainerDetails { get; set; }
    }
}
