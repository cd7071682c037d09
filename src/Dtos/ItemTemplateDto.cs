/*
 * Template with id, optional name, ModifyTime and a nested, initially null list of detail rows.
 */
namespace Dtos
{
    public class ItemTemplateDto
    {
        public int ItemTemplateId { get; set; }
        public string? Name { get; set; }
        public DateTime? ModifyTime { get; set; }
        public List<ItemTemplateDetailDto>? ItemTemplateDetails { get; set; }
    }
}
