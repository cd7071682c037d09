/*
 * Sale target row keyed by SaleTargetsId, downloaded as table 31.
 */
namespace Entities.Entities
{
    public partial class SaleTarget
    {
        public int SaleTargetsId { get; set; }
    }
}
