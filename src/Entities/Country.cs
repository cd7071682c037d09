/*
 * Country row keyed by CountryId, found by EF Core's naming convention.
 */
namespace Entities.Entities
{
    public partial class Country
    {
        public int CountryId { get; set; }
    }
}
