/*
 * An account with its login fields, names, contact details, designation and timestamps. Level
 * drives the sign-in claim and the landing page. ConfirmPassword exists only to be validated
 * against Password.
 */
using System;
using System.ComponentModel.DataAnnotations;
using MBFHI.Services;

namespace MBFHI.Models
{
    public class MBFHIUsers
    {
        public int Id { get; set; }
        public int Level { get; set; }
        [Required]
        public string Username { get; set; }
        [Required]
        [DataType(DataType.Password)]
        public string Password { get; set; }
        /// <summary>
        /// Compare makes validation fail when this differs from Password.
        /// </summary>
        [DataType(DataType.Password)]
        [Compare("Password", ErrorMessage = "Passwords do not match")]
        public string ConfirmPassword { get; set; }
        [Required]
        public string Fname { get; set; }
        public string Mname { get; set; }
        [Required]
        public string Lname { get; set; }
        public string ContactNo { get; set; }
        public string Email { get; set; }
        [Required]
        public string Designation { get; set; }
        public DateTime LastLogin { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Null or empty name parts are skipped, so Fname "A", Mname "" and Lname "C" give "A C"
        /// with no double space.
        /// </summary>
        public string Fullname => string.Join(" ", new[] { Fname, Mname, Lname }.Where(x => !string.IsNullOrEmpty(x)));

        public string DBLastLogin() => Helpers.DatabaseTime(LastLogin);
        public string DBCreatedAt() => Helpers.DatabaseTime(CreatedAt);
        public string DBUpdatedAt() => Helpers.DatabaseTime(UpdatedAt);
    }
}
