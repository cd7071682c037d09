/*
 * Holds an integer ProspectsId and an optional TransferTime.
 */
namespace Dtos
{
    public class ProspectDto
    {
        public int ProspectsId { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
