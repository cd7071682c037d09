/*
 * Plain data holder carrying only the integer ReportId, with no logic.
 */
namespace Dtos
{
    public class ReportDto
    {
        public int ReportId { get; set; }
    }
}
