/*
 * Pairs an integer PosPaymentTypeId with an optional Name string.
 */
namespace Dtos
{
    public class PosPaymentTypeDto
    {
        public int PosPaymentTypeId { get; set; }
        public string? Name { get; set; }
    }
}
