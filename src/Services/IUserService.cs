/*
 * Account operations over the user store. The credential check returns a success flag with the
 * matched user, and the login action reads the user only when the flag is true.
 */
using System.Threading.Tasks;
using MBFHI.Models;
using MBFHI.Models.ViewModels;

namespace MBFHI.Services
{
    public interface IUserService
    {
        Task<(bool successful, MBFHIUsers user)> ValidateUserCredentialsAsync(string username, string password);
        Task RegisterUserAsync(MBFHIUsers user);
        Task ChangeUserPasswordAsync(ChangePassModel model);
        Task<string> UpdateUserAsync(UpdateUserModel model);
    }
}
