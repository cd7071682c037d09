/*
 * Holds only an Oid Guid, which defaults to Guid.Empty.
 */
namespace Dtos
{
    public class SecuritySystemRolePermissionDto
    {
        public Guid Oid { get; set; }
    }
}
