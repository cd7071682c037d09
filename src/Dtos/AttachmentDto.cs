/*
 * Holds an integer AttachmentId and an optional TransferTime, nothing more.
 */
namespace Dtos
{
    public class AttachmentDto
    {
        public int AttachmentId { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
