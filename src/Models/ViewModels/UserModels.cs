using System.ComponentModel.DataAnnotations;

namespace MBFHI.Models.ViewModels
{
    /// <summary>
    /// The edit form of an account; a blank Password keeps the stored one.
    /// </summary>
    public class UpdateUserModel : MBFHIUsers
    {
    }

    public class ChangePassModel
    {
        public int Id { get; set; }
        public string Fullname { get; set; }
        [Required]
        [DataType(DataType.Password)]
        public string Password { get; set; }
        [DataType(DataType.Password)]
        [Compare("Password", ErrorMessage = "Passwords do not match")]
        public string ConfirmPassword { get; set; }
    }
}
