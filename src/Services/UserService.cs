using System;
using System.Threading.Tasks;
using MBFHI.Data.Interfaces;
using MBFHI.Models;
using MBFHI.Models.ViewModels;
using Microsoft.AspNetCore.Identity;

namespace MBFHI.Services
{
    /// <summary>
    /// Account rules over the repository. Passwords are stored hashed with PasswordHasher.
    /// </summary>
    public class UserService : IUserService
    {
        private readonly IMBFHIRepository _MBFHIRepository;
        private readonly PasswordHasher<MBFHIUsers> _hasher = new PasswordHasher<MBFHIUsers>();

        public UserService(IMBFHIRepository mBFHIRepository)
        {
            _MBFHIRepository = mBFHIRepository;
        }

        /// <summary>
        /// The user is null when a field is empty or no account has the username; it is returned
        /// without success on a wrong password.
        /// </summary>
        public async Task<(bool successful, MBFHIUsers user)> ValidateUserCredentialsAsync(string username, string password)
        {
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                return (false, null);

            var user = await _MBFHIRepository.GetUserAsync(username);
            if (user == null)
                return (false, null);

            if (_hasher.VerifyHashedPassword(user, user.Password, password) == PasswordVerificationResult.Failed)
                return (false, user);

            await _MBFHIRepository.UpdateUserLoginAsync(user.Id);
            return (true, user);
        }

        public async Task RegisterUserAsync(MBFHIUsers user)
        {
            user.Password = _hasher.HashPassword(user, user.Password);
            user.CreatedAt = DateTime.Now;
            user.UpdatedAt = user.CreatedAt;
            await _MBFHIRepository.SaveUserAsync(user);
        }

        public async Task ChangeUserPasswordAsync(ChangePassModel model)
        {
            await _MBFHIRepository.ChangePasswordAsync(model.Id, _hasher.HashPassword(null, model.Password));
        }

        /// <summary>
        /// Refuses a username that another account has; a blank password keeps the stored one.
        /// </summary>
        public async Task<string> UpdateUserAsync(UpdateUserModel model)
        {
            var other = await _MBFHIRepository.GetUserAsync(model.Username);
            if (other != null && other.Id != model.Id)
                return $"Username {model.Username} already exist";

            if (!string.IsNullOrEmpty(model.Password))
                model.Password = _hasher.HashPassword(model, model.Password);

            await _MBFHIRepository.UpdateUserAsync(model);
            return $"success: {model.Fullname} was updated";
        }
    }
}
