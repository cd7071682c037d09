/*
 * Attachment type keyed by AttachmentTypeId, found by the naming convention.
 */
namespace Entities.Entities
{
    public partial class AttachmentType
    {
        public int AttachmentTypeId { get; set; }
    }
}
