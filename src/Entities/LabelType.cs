/*
 * Label type keyed by IdLabelType, named in AppDbContext because no convention matches it.
 */
namespace Entities.Entities
{
    public partial class LabelType
    {
        public int IdLabelType { get; set; }
    }
}
