/*
 * Language keyed by the LanguageId string, whose values the caller must supply.
 */
namespace Entities.Entities
{
    public partial class Language
    {
        public string LanguageId { get; set; } = null!;
    }
}
