/*
 * Product family row; ExternalCode holds the head-office ProductFamilyId as text.
 */
namespace Entities.Entities
{
    public partial class ProductFamily
    {
        public int ProductFamilyId { get; set; }
        public string? Name { get; set; }
        public string? ExternalCode { get; set; }
    }
}
