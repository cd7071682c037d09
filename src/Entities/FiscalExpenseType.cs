/*
 * Fiscal expense type keyed by FiscalExpenseTypeId, found by the naming convention.
 */
namespace Entities.Entities
{
    public partial class FiscalExpenseType
    {
        public int FiscalExpenseTypeId { get; set; }
    }
}
