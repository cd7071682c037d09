/*
 * Company keyed by CompanyId, found by convention; ExternalCode may be null.
 */
namespace Entities.Entities
{
    public partial class Company
    {
        public int CompanyId { get; set; }
        public string? ExternalCode { get; set; }
    }
}
