/*
 * Plain data holder carrying only the integer AttributeId, with no logic.
 */
namespace Dtos
{
    public class StyleAttributeDto
    {
        public int AttributeId { get; set; }
    }
}
