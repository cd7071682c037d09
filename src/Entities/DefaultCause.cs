/*
 * Default cause with a long key, DefaultCauseId, found by the naming convention.
 */
namespace Entities.Entities
{
    public partial class DefaultCause
    {
        public long DefaultCauseId { get; set; }
    }
}
