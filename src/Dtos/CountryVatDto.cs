/*
 * Plain data holder carrying only the integer CountryVatId, with no logic.
 */
namespace Dtos
{
    public class CountryVatDto
    {
        public int CountryVatId { get; set; }
    }
}
