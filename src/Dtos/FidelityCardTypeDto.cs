/*
 * Pairs a Guid FidelityCardTypeId with an optional Name string.
 */
namespace Dtos
{
    public class FidelityCardTypeDto
    {
        public Guid FidelityCardTypeId { get; set; }
        public string? Name { get; set; }
    }
}
