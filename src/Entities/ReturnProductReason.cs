/*
 * Return reason lookup with an optional name, downloaded as table 10.
 */
namespace Entities.Entities
{
    public partial class ReturnProductReason
    {
        public int ReturnProductReasonId { get; set; }
        public string? Name { get; set; }
    }
}
