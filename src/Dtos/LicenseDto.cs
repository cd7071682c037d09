/*
 * Holds two non-nullable integers, StoreId and CashRegister, both defaulting to 0.
 */
namespace Dtos
{
    public class LicenseDto
    {
        public int StoreId { get; set; }
        public int CashRegister { get; set; }
    }
}
