/*
 * Holds only a ContactId Guid, which defaults to Guid.Empty.
 */
namespace Dtos
{
    public class FidelityCardDto
    {
        public Guid ContactId { get; set; }
    }
}
