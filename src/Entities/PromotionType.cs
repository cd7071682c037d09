/*
 * Promotion type lookup row, downloaded as small table number 28.
 */
namespace Entities.Entities
{
    public partial class PromotionType
    {
        public int PromotionTypeId { get; set; }
        public string? Name { get; set; }
    }
}
