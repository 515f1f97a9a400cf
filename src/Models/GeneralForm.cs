/*
 * One answer in an assessment, tied to its session by SessionCode and to a question by Key.
 * Multi-part answers arrive as the ResponseKeyPointArr and ResponseTextArr lists, and the Concat
 * methods flatten them to comma-joined strings.
 */
using System;
using System.Collections.Generic;
using MBFHI.Services;

namespace MBFHI.Models
{
    public class GeneralForm
    {
        public int Id { get; set; }
        public string FormId { get; set; }
        public int AssessorId { get; set; }
        public string Assessor { get; set; }
        public string WardNo { get; set; }
        public string QuestionNo { get; set; }
        public string SubQuestionNo { get; set; }
        public string Response { get; set; }
        public string ResponseKeyPoint { get; set; }
        public string ResponseText { get; set; }
        public string Key { get; set; }
        public int RespondentNo { get; set; }
        public string SessionCode { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        public List<string> ResponseKeyPointArr { get; set; }
        public List<string> ResponseTextArr { get; set; }

        public string DbCreatedAt => Helpers.DatabaseTime(CreatedAt);
        public string DbUpdatedAt => Helpers.DatabaseTime(UpdatedAt);

        /// <summary>
        /// A null list joins to an empty string. ["x","y"] becomes "x,y", which is the form the
        /// step test reads back from ResponseKeyPoint.
        /// </summary>
        public string ResponseKeyPointConcat() => string.Join(",", ResponseKeyPointArr ?? new List<string>());
        public string ResponseTextConcat() => string.Join(",", ResponseTextArr ?? new List<string>());
    }
}
