/*
 * Holds a TableName string set to null!, an optional LastUpdateTime and an optional DownloadOrder.
 */
namespace Dtos
{
    public class TableUpdateDto
    {
        public string TableName { get; set; } = null!;
        public DateTime? LastUpdateTime { get; set; }
        public int? DownloadOrder { get; set; }
    }
}
