/*
 * Holds StyleId, an optional ExternalCode, ModifyTime and a nullable ProductId string.
 */
namespace Dtos
{
    public class StyleDto
    {
        public int StyleId { get; set; }
        public string? ExternalCode { get; set; }
        public DateTime? ModifyTime { get; set; }
        public string? ProductId { get; set; }
    }
}
