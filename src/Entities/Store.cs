/*
 * Store row tied to its company by CompanyId, downloaded as table 21.
 */
namespace Entities.Entities
{
    public partial class Store
    {
        public int StoreId { get; set; }
        public int CompanyId { get; set; }
    }
}
