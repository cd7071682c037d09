/*
 * Zone row, downloaded as small table number 47.
 */
namespace Entities.Entities
{
    public partial class Zone
    {
        public int ZoneId { get; set; }
    }
}
