/*
 * Holds only an optional RowType string, with no numeric key.
 */
namespace Dtos
{
    public class ItemTemplateRowTypeDto
    {
        public string? RowType { get; set; }
    }
}
