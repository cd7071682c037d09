/*
 * Plain data holder carrying only the integer InvoiceNumberRuleId, with no logic.
 */
namespace Dtos
{
    public class InvoiceNumberRuleDto
    {
        public int InvoiceNumberRuleId { get; set; }
    }
}
