/*
 * Plain data holder carrying only an integer Id, with no logic.
 */
namespace Dtos
{
    public class CustomResourceDto
    {
        public int Id { get; set; }
    }
}
