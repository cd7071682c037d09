/*
 * City record with id, code, name, region code and a non-nullable CountryId defaulting to 0.
 */
namespace Dtos
{
    public class CityDto
    {
        public int CityId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? RegionCode { get; set; }
        public int CountryId { get; set; }
    }
}
