/*
 * Plain data holder carrying only the integer AlternativeAddressId, with no logic.
 */
namespace Dtos
{
    public class AlternativeAddressDto
    {
        public int AlternativeAddressId { get; set; }
    }
}
