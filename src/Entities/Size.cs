/*
 * Size row, downloaded as table 15, just after SizeClasses.
 */
namespace Entities.Entities
{
    public partial class Size
    {
        public int SizeId { get; set; }
    }
}
