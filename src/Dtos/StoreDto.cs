/*
 * Holds two integer keys, StoreId and CompanyId.
 */
namespace Dtos
{
    public class StoreDto
    {
        public int StoreId { get; set; }
        public int CompanyId { get; set; }
    }
}
