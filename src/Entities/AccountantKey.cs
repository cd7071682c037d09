/*
 * Partial entity class in Entities.Entities holding the integer AccountantKeyId.
 */
namespace Entities.Entities
{
    public partial class AccountantKey
    {
        public int AccountantKeyId { get; set; }
    }
}
