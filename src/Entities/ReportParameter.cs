/*
 * Report parameter row, downloaded right after Reports as table 71.
 */
namespace Entities.Entities
{
    public partial class ReportParameter
    {
        public int ReportParameterId { get; set; }
    }
}
