/*
 * Product subfamily row; ExternalCode holds the head-office ProductSubfamilyId as text.
 */
namespace Entities.Entities
{
    public partial class ProductSubfamily
    {
        public int ProductSubfamilyId { get; set; }
        public string? Name { get; set; }
        public string? ExternalCode { get; set; }
    }
}
