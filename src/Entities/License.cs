/*
 * License keyed by LicenseId; StoreId and CashRegister are both required.
 */
namespace Entities.Entities
{
    public partial class License
    {
        public int LicenseId { get; set; }
        public int StoreId { get; set; }
        public int CashRegister { get; set; }
    }
}
