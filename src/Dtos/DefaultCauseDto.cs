/*
 * Holds only DefaultCauseId, typed long rather than int like most ids here.
 */
namespace Dtos
{
    public class DefaultCauseDto
    {
        public long DefaultCauseId { get; set; }
    }
}
