/*
 * Plain data holder carrying only the integer FiscalExpenseTypeId, with no logic.
 */
namespace Dtos
{
    public class FiscalExpenseTypeDto
    {
        public int FiscalExpenseTypeId { get; set; }
    }
}
