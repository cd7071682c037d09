/*
 * Plain data holder carrying only the integer ContactClusterId, with no logic.
 */
namespace Dtos
{
    public class ContactClusterDto
    {
        public int ContactClusterId { get; set; }
    }
}
