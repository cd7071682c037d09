/*
 * Store brand row, downloaded as table 20, just before Stores.
 */
namespace Entities.Entities
{
    public partial class StoreBrand
    {
        public int StoreBrandId { get; set; }
    }
}
