/*
 * Clinical status keyed by ClinicalStatusId. The optional Contact navigation pairs with the
 * nullable ContactId by EF Core convention, so a status may have no contact.
 */
namespace Entities.Entities
{
    public partial class ClinicalStatus
    {
        public int ClinicalStatusId { get; set; }
        public int? StoreId { get; set; }
        public Guid? ContactId { get; set; }
        public DateTime? ModifyTime { get; set; }
        public DateTime? TransferTime { get; set; }
        public virtual Contact? Contact { get; set; }
    }
}
