/*
 * Holds two integer keys, ItemTemplateDetailId and ItemTemplateId.
 */
namespace Dtos
{
    public class ItemTemplateDetailDto
    {
        public int ItemTemplateDetailId { get; set; }
        public int ItemTemplateId { get; set; }
    }
}
