/*
 * Plain data holder carrying only the integer CompositionId, with no logic.
 */
namespace Dtos
{
    public class CompositionDto
    {
        public int CompositionId { get; set; }
    }
}
