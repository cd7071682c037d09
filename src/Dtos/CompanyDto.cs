/*
 * Holds an integer CompanyId and an optional ExternalCode string.
 */
namespace Dtos
{
    public class CompanyDto
    {
        public int CompanyId { get; set; }
        public string? ExternalCode { get; set; }
    }
}
