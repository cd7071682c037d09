/*
 * Session row mapped out to its DTO only; TransferTime is nullable.
 */
namespace Entities.Entities
{
    public partial class Session
    {
        public int SessionId { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
