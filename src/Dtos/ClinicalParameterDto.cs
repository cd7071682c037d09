/*
 * Plain data holder carrying only the integer ClinicalParameterId, with no logic.
 */
namespace Dtos
{
    public class ClinicalParameterDto
    {
        public int ClinicalParameterId { get; set; }
    }
}
