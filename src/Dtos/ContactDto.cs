namespace Dtos
{
    public class ContactDto
    {
        // No TransferTime here: the bulk contact insert sets it with GETDATE() (ContactInsertSqlValues),
        // and a DTO column of that name would put it twice in the INSERT column list.
        public Guid ContactId { get; set; }
        public string? FullName1 { get; set; }
        public string? FullName2 { get; set; }
        public DateTime? LastUpdateTime { get; set; }
        public FidelityCardDto? FidelityCard { get; set; }
    }
}
