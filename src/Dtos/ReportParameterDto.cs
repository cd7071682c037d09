/*
 * Plain data holder carrying only the integer ReportParameterId, with no logic.
 */
namespace Dtos
{
    public class ReportParameterDto
    {
        public int ReportParameterId { get; set; }
    }
}
