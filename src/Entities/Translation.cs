/*
 * Translation row holding a Category, a Key and a Name, all optional.
 */
namespace Entities.Entities
{
    public partial class Translation
    {
        public int TranslationId { get; set; }
        public string? Category { get; set; }
        public string? Key { get; set; }
        public string? Name { get; set; }
    }
}
