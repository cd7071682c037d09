/*
 * Theme row, downloaded as small table number 39.
 */
namespace Entities.Entities
{
    public partial class Theme
    {
        public int ThemeId { get; set; }
    }
}
