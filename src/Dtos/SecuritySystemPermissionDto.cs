/*
 * Holds only an Oid Guid, which defaults to Guid.Empty.
 */
namespace Dtos
{
    public class SecuritySystemPermissionDto
    {
        public Guid Oid { get; set; }
    }
}
