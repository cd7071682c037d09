/*
 * Clinical parameter keyed by ClinicalParameterId, found by the naming convention.
 */
namespace Entities.Entities
{
    public partial class ClinicalParameter
    {
        public int ClinicalParameterId { get; set; }
    }
}
