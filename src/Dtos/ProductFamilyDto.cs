/*
 * Holds ProductFamilyId with optional Name and ExternalCode strings.
 */
namespace Dtos
{
    public class ProductFamilyDto
    {
        public int ProductFamilyId { get; set; }
        public string? Name { get; set; }
        public string? ExternalCode { get; set; }
    }
}
