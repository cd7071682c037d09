/*
 * Calendar row keyed by PkDate, pairing each date part with a matching Name string; nothing here
 * computes one from the other.
 */
namespace Dtos
{
    public class TimeDto
    {
        /// <summary>
        /// Non-nullable, so an unset key is DateTime.MinValue, unlike every other member.
        /// </summary>
        public DateTime PkDate { get; set; }
        public string? DateName { get; set; }
        /// <summary>
        /// Year, Month and Week are DateTime values, while the day and week counts below are
        /// nullable ints.
        /// </summary>
        public DateTime? Year { get; set; }
        public string? YearName { get; set; }
        public DateTime? Month { get; set; }
        public string? MonthName { get; set; }
        public DateTime? Week { get; set; }
        public string? WeekName { get; set; }
        public int? DayOfYear { get; set; }
        public string? DayOfYearName { get; set; }
        public int? DayOfMonth { get; set; }
        public string? DayOfMonthName { get; set; }
        public int? DayOfWeek { get; set; }
        public string? DayOfWeekName { get; set; }
        public int? WeekOfYear { get; set; }
        public string? WeekOfYearName { get; set; }
        public int? MonthOfYear { get; set; }
        public string? MonthOfYearName { get; set; }
    }
}
