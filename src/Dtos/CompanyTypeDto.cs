/*
 * Holds only Code, initialized to null! so it stays null until assigned.
 */
namespace Dtos
{
    public class CompanyTypeDto
    {
        public string Code { get; set; } = null!;
    }
}
