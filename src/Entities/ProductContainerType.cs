/*
 * Container type with code, name and an IsSyncEnabled flag that may be left unset.
 */
namespace Entities.Entities
{
    public partial class ProductContainerType
    {
        public int ProductContainerTypeId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public bool? IsSyncEnabled { get; set; }
    }
}
