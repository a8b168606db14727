/*
 * Holds a report's start and end dates as unparsed strings.
 */
namespace Norvorio.Payment.WebServices.Models
{
    public class ReportFilter
    {
        public string InitDate { get; set; }

        public string EndDate { get; set; }
    }
}
