/*
 * Plain data holder carrying only the integer AttachmentTypeId, with no logic.
 */
namespace Dtos
{
    public class AttachmentTypeDto
    {
        public int AttachmentTypeId { get; set; }
    }
}
