/*
 * Security role row keyed by a Guid Oid, downloaded as table 32.
 */
namespace Entities.Entities
{
    public partial class SecuritySystemRole
    {
        public Guid Oid { get; set; }
    }
}
