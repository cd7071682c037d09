/*
 * Plain data holder carrying only the integer OriginCountryId, with no logic.
 */
namespace Dtos
{
    public class OriginCountryDto
    {
        public int OriginCountryId { get; set; }
    }
}
