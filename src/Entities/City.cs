/*
 * City keyed by CityId and mapped to the Cities table. Its CountryId is required, while Code, Name
 * and RegionCode may be null.
 */
namespace Entities.Entities
{
    public partial class City
    {
        public int CityId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? RegionCode { get; set; }
        public int CountryId { get; set; }
    }
}
