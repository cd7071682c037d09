/*
 * Customs code keyed by CustomsCodeId, found by the naming convention.
 */
namespace Entities.Entities
{
    public partial class CustomsCode
    {
        public int CustomsCodeId { get; set; }
    }
}
