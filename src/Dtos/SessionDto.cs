/*
 * Holds an integer SessionId and an optional TransferTime.
 */
namespace Dtos
{
    public class SessionDto
    {
        public int SessionId { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
