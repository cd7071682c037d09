/*
 * Holds TranslationId with optional Category, Key and Name strings.
 */
namespace Dtos
{
    public class TranslationDto
    {
        public int TranslationId { get; set; }
        public string? Category { get; set; }
        public string? Key { get; set; }
        public string? Name { get; set; }
    }
}
