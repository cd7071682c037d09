/*
 * Holds only LanguageId, which is a nullable string, not a number.
 */
namespace Dtos
{
    public class LanguageDto
    {
        public string? LanguageId { get; set; }
    }
}
