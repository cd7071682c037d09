/*
 * Role permission row keyed by a Guid Oid, mapped from its DTO only.
 */
namespace Entities.Entities
{
    public partial class SecuritySystemRolePermission
    {
        public Guid Oid { get; set; }
    }
}
