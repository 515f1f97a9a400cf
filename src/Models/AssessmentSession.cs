/*
 * One facility assessment, identified by SessionId and holding its general-form answers. The
 * Db-prefixed properties give Uploaded and CreatedAt in the shapes Helpers produces for storage.
 */
using System;
using System.Collections.Generic;
using MBFHI.Services;

namespace MBFHI.Models
{
    public class AssessmentSession
    {
        public int Id { get; set; }
        public int AssessmentNo { get; set; }
        public int FacilityId { get; set; }
        public string FacilityName { get; set; }
        public string SessionId { get; set; }
        public bool Uploaded { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public List<GeneralForm> Forms { get; set; }

        public int DbUploaded => Helpers.ToTinyInt(Uploaded);
        public string DbCreatedAt => Helpers.DatabaseTime(CreatedAt);
    }
}
