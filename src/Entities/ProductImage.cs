/*
 * Image row for a product, linked by a nullable string ProductId, with icon bytes and a modify
 * time.
 */
namespace Entities.Entities
{
    public partial class ProductImage
    {
        public int ProductImageId { get; set; }
        public string? ProductId { get; set; }
        public byte[]? ProductImageIcon { get; set; }
        public DateTime? ModifyTime { get; set; }
    }
}
