/*
 * User-store row keyed by its own Guid Oid, mapped from its DTO only.
 */
namespace Entities.Entities
{
    public partial class SecuritySystemUserUsersStore
    {
        public Guid Oid { get; set; }
    }
}
