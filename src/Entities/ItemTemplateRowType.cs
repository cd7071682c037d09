/*
 * Template row type keyed by the RowType string, as set in AppDbContext.
 */
namespace Entities.Entities
{
    public partial class ItemTemplateRowType
    {
        public string RowType { get; set; } = null!;
    }
}
