/*
 * Plain data holder carrying only the integer VatId, with no logic.
 */
namespace Dtos
{
    public class VatDto
    {
        public int VatId { get; set; }
    }
}
