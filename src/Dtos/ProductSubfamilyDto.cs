/*
 * Holds ProductSubfamilyId with optional Name and ExternalCode strings.
 */
namespace Dtos
{
    public class ProductSubfamilyDto
    {
        public int ProductSubfamilyId { get; set; }
        public string? Name { get; set; }
        public string? ExternalCode { get; set; }
    }
}
