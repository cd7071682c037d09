/*
 * Report row, downloaded as small table number 70.
 */
namespace Entities.Entities
{
    public partial class Report
    {
        public int ReportId { get; set; }
    }
}
