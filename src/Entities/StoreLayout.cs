/*
 * Store layout row, mapped from its DTO only, never sent out.
 */
namespace Entities.Entities
{
    public partial class StoreLayout
    {
        public int StoreLayoutId { get; set; }
    }
}
