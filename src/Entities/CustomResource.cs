/*
 * Custom resource whose key property is named Id, which EF Core's convention matches.
 */
namespace Entities.Entities
{
    public partial class CustomResource
    {
        public int Id { get; set; }
    }
}
