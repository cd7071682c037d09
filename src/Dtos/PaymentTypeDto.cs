/*
 * Pairs an integer PaymentTypeId with an optional Name string.
 */
namespace Dtos
{
    public class PaymentTypeDto
    {
        public int PaymentTypeId { get; set; }
        public string? Name { get; set; }
    }
}
