/*
 * Contact cluster keyed by ContactClusterId, found by the naming convention.
 */
namespace Entities.Entities
{
    public partial class ContactCluster
    {
        public int ContactClusterId { get; set; }
    }
}
