/*
 * Container type with id, optional code and name, and an IsSyncEnabled flag.
 */
namespace Dtos
{
    public class ProductContainerTypeDto
    {
        public int ProductContainerTypeId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// A nullable bool, so it can be true, false or unset.
        /// </summary>
        public bool? IsSyncEnabled { get; set; }
    }
}
