/*
 * Style attribute row keyed by AttributeId, downloaded as table 25.
 */
namespace Entities.Entities
{
    public partial class StyleAttribute
    {
        public int AttributeId { get; set; }
    }
}
