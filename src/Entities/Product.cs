/*
 * Product row keyed by a string ProductId rather than a number, with optional code, name, external
 * code, icon bytes and last modify time.
 */
namespace Entities.Entities
{
    public partial class Product
    {
        public string ProductId { get; set; } = null!;
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? ExternalCode { get; set; }
        public int? DistributionStoreClusterId { get; set; }
        public int? CreateCompanyId { get; set; }
        public byte[]? ImageIcon { get; set; }
        public DateTime? ModifyTime { get; set; }
    }
}
