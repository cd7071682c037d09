/*
 * Pairs an integer FidelityRedemptionTypeId with an optional Name string.
 */
namespace Dtos
{
    public class FidelityRedemptionTypeDto
    {
        public int FidelityRedemptionTypeId { get; set; }
        public string? Name { get; set; }
    }
}
