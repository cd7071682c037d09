/*
 * Security permission row keyed by a Guid Oid, mapped from its DTO only.
 */
namespace Entities.Entities
{
    public partial class SecuritySystemPermission
    {
        public Guid Oid { get; set; }
    }
}
