/*
 * Holds two integer keys, OrderDetailId and OrderId.
 */
namespace Dtos
{
    public class OrderDetailDto
    {
        public int OrderDetailId { get; set; }
        public int OrderId { get; set; }
    }
}
