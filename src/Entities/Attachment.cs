/*
 * Attachment row keyed by AttachmentId, found by the <ClassName>Id convention.
 */
namespace Entities.Entities
{
    public partial class Attachment
    {
        public int AttachmentId { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
