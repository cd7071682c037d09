/*
 * Plain data holder carrying only the integer CustomsCodeId, with no logic.
 */
namespace Dtos
{
    public class CustomsCodeDto
    {
        public int CustomsCodeId { get; set; }
    }
}
