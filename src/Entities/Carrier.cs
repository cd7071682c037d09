/*
 * Carrier row keyed by CarrierId, found by EF Core's naming convention.
 */
namespace Entities.Entities
{
    public partial class Carrier
    {
        public int CarrierId { get; set; }
    }
}
