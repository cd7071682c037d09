/*
 * Security user row keyed by a Guid Oid, downloaded as table 30.
 */
namespace Entities.Entities
{
    public partial class SecuritySystemUser
    {
        public Guid Oid { get; set; }
    }
}
