/*
 * Record keyed by ClinicalStatusId, with optional store, contact Guid, and modify and transfer
 * timestamps.
 */
namespace Dtos
{
    public class ClinicalStatusDto
    {
        public int ClinicalStatusId { get; set; }
        public int? StoreId { get; set; }
        public Guid? ContactId { get; set; }
        public DateTime? ModifyTime { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
