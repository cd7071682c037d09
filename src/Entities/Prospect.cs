/*
 * Prospect row mapped out to its DTO only; TransferTime is nullable.
 */
namespace Entities.Entities
{
    public partial class Prospect
    {
        public int ProspectsId { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
