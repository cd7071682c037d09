/*
 * Permission category row keyed by an int CategoryId, downloaded as table 34.
 */
namespace Entities.Entities
{
    public partial class SecuritySystemPermissionsCategory
    {
        public int CategoryId { get; set; }
    }
}
