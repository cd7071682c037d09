/*
 * Company type keyed by its string Code, set in AppDbContext and supplied by the caller.
 */
namespace Entities.Entities
{
    public partial class CompanyType
    {
        public string Code { get; set; } = null!;
    }
}
