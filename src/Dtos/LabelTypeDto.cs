/*
 * Plain data holder carrying only the integer IdLabelType, with no logic.
 */
namespace Dtos
{
    public class LabelTypeDto
    {
        public int IdLabelType { get; set; }
    }
}
