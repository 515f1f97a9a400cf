/*
 * Small lookup and settings records: response texts, summary questions per step, facilities, the
 * province–muncity–barangay hierarchy linked by parent ids, an online URL, and the
 * connection-string pair.
 */
using System.ComponentModel.DataAnnotations;

namespace MBFHI.Models
{
    public class ResponseModel
    {
        public int Id { get; set; }
        /// <summary>
        /// Text is the only required field, so model validation rejects a response with a blank
        /// text.
        /// </summary>
        [Required]
        public string Text { get; set; }
    }

    public class SummaryQuestionsModel
    {
        public int Id { get; set; }
        public string Step { get; set; }
        public string Key { get; set; }
        public string Question { get; set; }
        public string Hint { get; set; }
    }

    public class Facility
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class Province
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class Muncity
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int ProvinceId { get; set; }
    }

    public class Barangay
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int MuncityId { get; set; }
    }

    public class UrlModel
    {
        public string Type { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// The "ConnectionStrings" section: the local (offline) database in Development, the online one otherwise.
    /// </summary>
    public class ConnectionStrings
    {
        public string Offline { get; set; }
        public string Online { get; set; }

        /// <summary>
        /// Only the development flag decides, with no fallback, so an unset Online value yields
        /// null outside Development.
        /// </summary>
        public string GetConnectionString(bool isDevelopment) => isDevelopment ? Offline : Online;
    }
}
