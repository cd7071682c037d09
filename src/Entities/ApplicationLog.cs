/*
 * Application log row keyed by ApplicationLogId, which EF Core finds by its <ClassName>Id
 * convention. StoreId and CashRegister are nullable, but IsOk is always set.
 */
namespace Entities.Entities
{
    public partial class ApplicationLog
    {
        public int ApplicationLogId { get; set; }
        public int? StoreId { get; set; }
        public int? CashRegister { get; set; }
        public string? OperationId { get; set; }
        public string? ApplicationLogType { get; set; }
        public DateTime? ServerTime { get; set; }
        public DateTime? LocalTime { get; set; }
        public string? Text { get; set; }
        public bool IsOk { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
