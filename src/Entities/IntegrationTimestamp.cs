/*
 * Per-partner, per-entity row keyed by Partner plus EntityName, so there is one row per pair.
 * Timestamp, LastExecutionTime and LastExecutionNumber are all non-nullable and always carry a
 * value.
 */
namespace Entities.Entities
{
    public partial class IntegrationTimestamp
    {
        public string Partner { get; set; } = null!;
        public string EntityName { get; set; } = null!;
        public DateTime Timestamp { get; set; }
        public DateTime LastExecutionTime { get; set; }
        public int LastExecutionNumber { get; set; }
    }
}
