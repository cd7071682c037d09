/*
 * Invoice number rule keyed by InvoiceNumberRuleId, found by the naming convention.
 */
namespace Entities.Entities
{
    public partial class InvoiceNumberRule
    {
        public int InvoiceNumberRuleId { get; set; }
    }
}
