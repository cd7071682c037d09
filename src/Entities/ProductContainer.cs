/*
 * Container row for one store, typed by ProductContainerType, holding the detail rows that point
 * back to it through ProductContainerId.
 */
namespace Entities.Entities
{
    public partial class ProductContainer
    {
        public int ProductContainerId { get; set; }
        public int StoreId { get; set; }
        public int ProductContainerTypeId { get; set; }
        public DateTime? ModifyTime { get; set; }
        public DateTime? TransferTime { get; set; }
        public virtual ProductContainerType? ProductContainerType { get; set; }
        /// <summary>
        /// Starts as an empty list, so details can be added to a new container at once.
        /// </summary>
        public virtual ICollection<ProductContainerDetail> ProductContainerDetails { get; set; } = new List<ProductContainerDetail>();
    }
}
