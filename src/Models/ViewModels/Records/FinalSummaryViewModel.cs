/*
 * One step's result on the final summary page, with the facility name repeated on every row.
 */
namespace MBFHI.Models.ViewModels.Records
{
    public class FinalSummaryViewModel
    {
        public string Step { get; set; }
        public bool SummaryAns { get; set; }
        public string Facility { get; set; }
        public string Achievements { get; set; }
        public string ImprovementsRequired { get; set; }
        public string ImprovementsRecommended { get; set; }
    }
}
