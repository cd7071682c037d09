/*
 * Partial entity class in Entities.Entities holding the integer AccountantKeyCategoryId.
 */
namespace Entities.Entities
{
    public partial class AccountantKeysCategory
    {
        public int AccountantKeyCategoryId { get; set; }
    }
}
