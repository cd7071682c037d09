/*
 * Setting row for a store and cash register, with ParameterName, ParameterAttribute and an
 * IsSystemSetting flag.
 */
namespace Entities.Entities
{
    public partial class StoreSetup
    {
        public int ParameterId { get; set; }
        public int StoreId { get; set; }
        public int CashRegister { get; set; }
        public string? ParameterName { get; set; }
        public string? ParameterAttribute { get; set; }
        public bool IsSystemSetting { get; set; }
    }
}
