/*
 * Item template keyed by ItemTemplateId. Its detail rows, mapped to ItemTemplateDetails, refer
 * back through a required ItemTemplateId.
 */
namespace Entities.Entities
{
    public partial class ItemTemplate
    {
        public int ItemTemplateId { get; set; }
        public string? Name { get; set; }
        public DateTime? ModifyTime { get; set; }
        public virtual ICollection<ItemTemplateDetail> ItemTemplateDetails { get; set; } = new List<ItemTemplateDetail>();
    }
}
