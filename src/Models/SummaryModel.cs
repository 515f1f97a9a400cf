/*
 * One step's verdict for a session: a yes/no SummaryAns, achievements, required and recommended
 * improvements. The answers that step covers come with it as FormsSummary rows, which hold a
 * GeneralForm's fields plus the Questions and Hint text.
 */
using System;
using System.Collections.Generic;

namespace MBFHI.Models
{
    public class SummaryModel
    {
        public int Id { get; set; }
        public string Step { get; set; }
        public bool SummaryAns { get; set; }
        public string Achievements { get; set; }
        public string RequiredImprovements { get; set; }
        public string RecommendImprovements { get; set; }
        public string SessionCode { get; set; }
        public bool Uploaded { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Filled when a step is read; the step tests read it to find the answers to edit.
        /// </summary>
        public List<FormsSummary> FormsSummaries { get; set; }
    }

    public class FormsSummary
    {
        public int Id { get; set; }
        public string FormId { get; set; }
        public string WardNo { get; set; }
        public string QuestionNo { get; set; }
        public string SubQuestionNo { get; set; }
        public string Response { get; set; }
        public string ResponseKeyPoint { get; set; }
        public string ResponseText { get; set; }
        public string Key { get; set; }
        public int RespondentNo { get; set; }
        public string SessionCode { get; set; }
        public string Questions { get; set; }
        public string Hint { get; set; }
    }
}
