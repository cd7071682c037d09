/*
 * Holds only an Oid Guid, which defaults to Guid.Empty.
 */
namespace Dtos
{
    public class SecuritySystemUserUsersSecuritySystemRoleRoleDto
    {
        public Guid Oid { get; set; }
    }
}
