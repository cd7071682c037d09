/*
 * Plain data holder carrying only the integer CarrierId, with no logic.
 */
namespace Dtos
{
    public class CarrierDto
    {
        public int CarrierId { get; set; }
    }
}
