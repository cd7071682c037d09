/*
 * Holds two integer keys, OrderActionId and OrderId.
 */
namespace Dtos
{
    public class OrderActionDto
    {
        public int OrderActionId { get; set; }
        public int OrderId { get; set; }
    }
}
