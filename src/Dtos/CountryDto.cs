/*
 * Plain data holder carrying only the integer CountryId, with no logic.
 */
namespace Dtos
{
    public class CountryDto
    {
        public int CountryId { get; set; }
    }
}
