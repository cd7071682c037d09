/*
 * Setup parameter with id, StoreId, CashRegister, name and attribute strings, and a system-setting
 * flag.
 */
namespace Dtos
{
    public class StoreSetupDto
    {
        public int ParameterId { get; set; }
        public int StoreId { get; set; }
        public int CashRegister { get; set; }
        public string? ParameterName { get; set; }
        public string? ParameterAttribute { get; set; }
        /// <summary>
        /// Plain bool, so an unset value reads as false.
        /// </summary>
        public bool IsSystemSetting { get; set; }
    }
}
