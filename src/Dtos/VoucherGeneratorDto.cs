/*
 * Pairs an integer VoucherGeneratorId with an optional Name string.
 */
namespace Dtos
{
    public class VoucherGeneratorDto
    {
        public int VoucherGeneratorId { get; set; }
        public string? Name { get; set; }
    }
}
