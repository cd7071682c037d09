/*
 * Plain data holder carrying only the integer ThemeId, with no logic.
 */
namespace Dtos
{
    public class ThemeDto
    {
        public int ThemeId { get; set; }
    }
}
