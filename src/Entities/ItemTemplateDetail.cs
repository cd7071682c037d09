/*
 * Template detail keyed by ItemTemplateDetailId, which requires its ItemTemplateId.
 */
namespace Entities.Entities
{
    public partial class ItemTemplateDetail
    {
        public int ItemTemplateDetailId { get; set; }
        public int ItemTemplateId { get; set; }
    }
}
