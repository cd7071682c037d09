/*
 * Origin country keyed by OriginCountryId, found by the naming convention.
 */
namespace Entities.Entities
{
    public partial class OriginCountry
    {
        public int OriginCountryId { get; set; }
    }
}
