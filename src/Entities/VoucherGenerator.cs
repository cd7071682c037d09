/*
 * Voucher generator row with an optional name, mapped from its DTO only.
 */
namespace Entities.Entities
{
    public partial class VoucherGenerator
    {
        public int VoucherGeneratorId { get; set; }
        public string? Name { get; set; }
    }
}
