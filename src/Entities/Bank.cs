/*
 * Bank row keyed by BankId, found by EF Core's naming convention.
 */
namespace Entities.Entities
{
    public partial class Bank
    {
        public int BankId { get; set; }
    }
}
