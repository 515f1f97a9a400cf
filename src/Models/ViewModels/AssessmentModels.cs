/*
 * View models for the assessment screens. One holds a session with its forms and step count. The
 * other is a step summary form whose GeneralForm list binds from indexed fields such as
 * GeneralForm[0].Id.
 */
using System.Collections.Generic;

namespace MBFHI.Models.ViewModels
{
    public class FacilityAssessmentModel
    {
        public AssessmentSession Session { get; set; }
        public List<GeneralForm> Forms { get; set; }
        public int Steps { get; set; }
    }

    /// <summary>
    /// A step's summary with the answers edited on the same screen.
    /// </summary>
    public class SummaryViewModel
    {
        public int Id { get; set; }
        public string SessionCode { get; set; }
        public string Step { get; set; }
        public bool SummaryAnswer { get; set; }
        public string Achievements { get; set; }
        public string ImprovementsRequired { get; set; }
        public string ImprovementsRecommended { get; set; }
        /// <summary>
        /// Starts as an empty list, so a posted summary with no answer fields still binds to a
        /// usable list.
        /// </summary>
        public List<GeneralForm> GeneralForm { get; set; } = new List<GeneralForm>();
    }
}
