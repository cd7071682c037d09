/*
 * Per-table download state: table name, last update time and download position.
 */
namespace Entities.Entities
{
    public partial class TableUpdate
    {
        public string TableName { get; set; } = null!;
        public DateTime? LastUpdateTime { get; set; }
        public int? DownloadOrder { get; set; }
    }
}
