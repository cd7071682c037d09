/*
 * Partial entity class in Entities.Entities holding the integer AccountTypeId.
 */
namespace Entities.Entities
{
    public partial class AccountType
    {
        public int AccountTypeId { get; set; }
    }
}
