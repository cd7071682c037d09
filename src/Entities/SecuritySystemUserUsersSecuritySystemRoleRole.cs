/*
 * User-role row keyed by its own Guid Oid, mapped from its DTO only.
 */
namespace Entities.Entities
{
    public partial class SecuritySystemUserUsersSecuritySystemRoleRole
    {
        public Guid Oid { get; set; }
    }
}
