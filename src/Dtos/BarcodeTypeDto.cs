/*
 * Plain data holder carrying only the integer BarcodeTypeId, with no logic.
 */
namespace Dtos
{
    public class BarcodeTypeDto
    {
        public int BarcodeTypeId { get; set; }
    }
}
