/*
 * Export row keyed by ExportType plus ExportKey, both required strings; InternalKey is optional.
 */
namespace Entities.Entities
{
    public partial class ExportDatum
    {
        public string ExportType { get; set; } = null!;
        public string ExportKey { get; set; } = null!;
        public string? InternalKey { get; set; }
    }
}
