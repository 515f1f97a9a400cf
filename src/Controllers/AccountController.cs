/*
 * Signs users in and out with a cookie. A login post is first checked for blank fields, and the
 * credentials then go to IUserService. On success, an identity carrying id, full name and level
 * claims is written to the cookie, and the user is sent to a landing page chosen by level. Logout
 * clears the cookie and returns to the login form.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using MBFHI.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;

namespace MBFHI.Controllers
{
    /// <summary>
    /// Cookie sign-in. The "level" claim carries the account's level for the policies.
    /// </summary>
    public class AccountController : Controller
    {
        private readonly IUserService _userService;

        public AccountController(IUserService userService)
        {
            _userService = userService;
        }

        [HttpGet]
        public IActionResult Login()
        {
            return View();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Login(string username, string password)
        {
            // Blank fields are refused before the service is called, so the view shows a prompt
            // rather than a credentials error.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                ViewBag.Error = "Enter your username and password";
                return View();
            }

            var (successful, user) = await _userService.ValidateUserCredentialsAsync(username, password);
            if (!successful)
            {
                ViewBag.Error = "Wrong username or password";
                return View();
            }

            // The "level" claim holds user.Level as text, which the Program policies compare as
            // strings; level 2 becomes "2".
            var claims = new List<Claim>
            {
                new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
                new Claim(ClaimTypes.Name, user.Fullname),
                new Claim("level", user.Level.ToString())
            };
            await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme,
                new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme)));

            // Any level other than 1 or 2, including 3, lands on the Response list.
            switch (user.Level)
            {
                case 1: return RedirectToAction("Dashboard", "Admin");
                case 2: return RedirectToAction("Index", "Assessment");
                default: return RedirectToAction("Index", "Response");
            }
        }

        public async Task<IActionResult> Logout()
        {
            await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return RedirectToAction("Login");
        }
    }
}
