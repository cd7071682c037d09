namespace Dtos
{
    public class ProductContainerDto
    {
        public int ProductContainerId { get; set; }
        public int StoreId { get; set; }
        public int ProductContainerTypeId { get; set; }
        public DateTime? ModifyTime { get; set; }
        public DateTime? TransferTime { get; set; }
        // Read by SyncInProductContainersMultimarca as the id whose details are replaced (matched against ProductContainerDetail.ProductContainerId).
        public int ProductContainerRowId { get; set; }
        public List<ProductContainerDetailDto>? ProductContainerDetails { get; set; }
    }
}
