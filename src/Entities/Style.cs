/*
 * Style of a product; ExternalCode holds the head-office StyleId as text.
 */
namespace Entities.Entities
{
    public partial class Style
    {
        public int StyleId { get; set; }
        public string? ExternalCode { get; set; }
        public DateTime? ModifyTime { get; set; }
        public string? ProductId { get; set; }
        public virtual Product? Product { get; set; }
    }
}
