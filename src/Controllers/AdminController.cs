/*
 * Serves the super-admin area of the site. Dashboard, ViewUsers, Responses and Summary return full
 * page shells, while the *Partial actions and the modal GET/POST pairs return partial views or
 * JSON for client script to load. Reads go through the repository, and user registration, password
 * change and user update go through the user service. After a successful change to users,
 * "refreshUsersList" is broadcast over the ChatHub context to all connected clients so that open
 * user lists reload. Form POSTs answer with a JsonModel whose IsValid, Html and Toast fields carry
 * the outcome, any re-rendered form and a message.
 */
using MBFHI.Data.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using MBFHI.Hubs;
using MBFHI.Models;
using MBFHI.Models.ViewModels;
using MBFHI.Services;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.SignalR;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authentication;

namespace MBFHI.Controllers
{
    /// <summary>
    /// Because the policy is on the class, every action here requires the "super_admin"
    /// authorization policy.
    /// </summary>
    [Authorize(Policy = "super_admin")]
    public class AdminController : Controller
    {
        /// <summary>
        /// The hub context is used only to push client messages from outside the hub; this
        /// controller never reads from it.
        /// </summary>
        private readonly IHubContext<ChatHub> _hub;
        private readonly IUserService _userService;
        private readonly IMBFHIRepository _MBFHIRepository;

        public AdminController(IUserService userService, IHubContext<ChatHub> hub, IMBFHIRepository mBFHIRepository)
        {
            _userService = userService;
            _hub = hub;
            _MBFHIRepository = mBFHIRepository;
        }

        public IActionResult Dashboard()
        {
            return View();
        }

        public IActionResult ViewUsers()
        {
            return View();
        }

        /// <summary>
        /// The name is passed unchanged to the repository as the search filter and is also kept in
        /// ViewBag.Search for the view. A null page means page 1, and each page holds 9 users.
        /// </summary>
        public async Task<IActionResult> ViewUsersPartial(string? name, int? page)
        {
            ViewBag.Search = name;
            var results = await _MBFHIRepository.GetUsersAsync(name);
            var pageSize = 9;
            return PartialView(PaginatedList<MBFHIUsers>.CreateAsync(results, this.ControllerContext.Action(), page ?? 1, pageSize));
        }

        [HttpGet]
        public IActionResult Register()
        {
            return PartialView();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Register(MBFHIUsers user)
        {
            // SelectMany is deferred, so the errors are enumerated only when the view reads
            // ViewBag.Errors. They therefore reflect ModelState at render time.
            var errors = ModelState.Values.SelectMany(x => x.Errors);

            if (ModelState.IsValid)
            {
                // An exact, case-sensitive match on "assessor" gives level 3. Any other
                // designation, including null, gives level 2.
                user.Level = user.Designation == "assessor" ? 3 : 2;
                await _userService.RegisterUserAsync(user);
                await _hub.Clients.All.SendAsync("refreshUsersList");
                return Json(new JsonModel { IsValid = ModelState.IsValid, Toast = "success: " + user.Fullname + " was registered" });
            }

            ViewBag.Errors = errors;

            // When the model is invalid, the Register view is re-rendered with the posted user so
            // that its validation messages come back in Html.
            return Json(new JsonModel { IsValid = ModelState.IsValid, Html = Helper.RenderRazorViewToString(this, "Register", user), Toast = "" });
        }

        [HttpGet]
        public async Task<IActionResult> ChangePassword(int id)
        {
            // The change-password form carries only the user's Id and Fullname, with Password
            // starting blank.
            UpdateUserModel user = await _MBFHIRepository.GetUserAsync(id);
            return PartialView(new ChangePassModel
            {
                Id = user.Id,
                Fullname = user.Fullname,
                Password = ""
            }
            );
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> ChangePassword(ChangePassModel model)
        {
            var errors = ModelState.Values.SelectMany(x => x.Errors);
            if (ModelState.IsValid)
            {
                await _userService.ChangeUserPasswordAsync(model);
                await _hub.Clients.All.SendAsync("refreshUsersList");
                return Json(new JsonModel { IsValid = ModelState.IsValid, Toast = "Password was changed" });
            }
            else
            {
                ViewBag.Errors = errors;
            }
            // This response holds IsValid false and an empty Toast, with no Html.
            return Json(new JsonModel { IsValid = ModelState.IsValid, Toast = "" });
        }

        [HttpGet]
        public async Task<IActionResult> UpdateUser(int id)
        {
            var user = await _MBFHIRepository.GetUserAsync(id);
            ViewBag.Designations = new SelectList(await _MBFHIRepository.GetDesignationsAsync());
            return PartialView(user);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> UpdateUser(UpdateUserModel model)
        {
            var errors = ModelState.Values.SelectMany(x => x.Errors);
            // Password and ConfirmPassword are removed before the validity check, so an update
            // that leaves them blank still passes. The deferred errors query above sees the result
            // of this removal.
            ModelState.Remove("Password");
            ModelState.Remove("ConfirmPassword");
            if (ModelState.IsValid)
            {
                var message = await _userService.UpdateUserAsync(model);

                // Only the text before the first ":" is checked. For example, "success: saved"
                // passes. Any other reply is reported as a duplicate username against the Username
                // field, and the service's message is shown as the toast.
                if (message.Split(":")[0].Equals("success"))
                {
                    await _hub.Clients.All.SendAsync("refreshUsersList");
                    return Json(new JsonModel { IsValid = ModelState.IsValid, Toast = message }); 
                }
                else
                {
                    ModelState.AddModelError("Username", "Username already exist");
                    return Json(new JsonModel { IsValid = false, Html = Helper.RenderRazorViewToString(this, "UpdateUser", model), Toast = message });
                }
            }
            return Json(new JsonModel { IsValid = ModelState.IsValid, Html = Helper.RenderRazorViewToString(this, "UpdateUser", model), Toast = "" });
        }

        [HttpGet]
        public IActionResult Delete(int id, string name)
        {
            ViewBag.Name = name;
            
            // The id is the partial's model, and the display name travels in ViewBag.Name.
            return PartialView(id);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Delete(int userId)
        {
            // After the delete and the broadcast, IsValid is always true.
            await _MBFHIRepository.DeleteUserAsync(userId);
            await _hub.Clients.All.SendAsync("refreshUsersList");
            return Json(new JsonModel { IsValid = true, Toast = "Delete Successful" });
        }

        public IActionResult Responses()
        {
            return View();
        }

        public async Task<IActionResult> ResponsesPartial(int? page)
        {
            var results = await _MBFHIRepository.GetResponsesAsync();
            // Responses are shown 20 per page, and a null page means page 1.
            var pageSize = 20;
            return PartialView(PaginatedList<ResponseModel>.CreateAsync(results, this.ControllerContext.Action(), page ?? 1, pageSize));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<string> AddResponse(string response)
        {
            // The repository's string is returned as the raw response body.
            return await _MBFHIRepository.AddResponse(response);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<string> DeleteResponse(int id)
        {
            return await _MBFHIRepository.DeleteResponseById(id);
        }

        [HttpGet]
        public async Task<IActionResult> ResponseModal(int id)
        {
            var result = await _MBFHIRepository.GetResponseAsync(id);
            return PartialView(result);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> ResponseModal(ResponseModel response)
        {
            var errors = ModelState.Values.SelectMany(x => x.Errors);

            if (ModelState.IsValid)
            {
                // After saving, the list is reloaded and page 1 of ResponsesPartial is rendered
                // into Html. "ResponsesPartial" is passed by name because the current action is
                // ResponseModal.
                await _MBFHIRepository.SaveResponse(response);
                var results = await _MBFHIRepository.GetResponsesAsync();
                var pageSize = 20;
                var data = PaginatedList<ResponseModel>.CreateAsync(results, "ResponsesPartial", 1, pageSize);
                return Json(new JsonModel { IsValid = ModelState.IsValid, Html = Helper.RenderRazorViewToString(this, "ResponsesPartial", data), Toast = "success: Response Edited" });
            }

            // An invalid edit re-renders the modal with the posted response and its validation
            // messages.
            return Json(new JsonModel { IsValid = ModelState.IsValid, Html = Helper.RenderRazorViewToString(this, "ResponseModal", response), Toast = "" });
        }

        public IActionResult Summary()
        {
            return View();
        }

        public async Task<IActionResult> SummaryPartial(int? page)
        {
            // The repository's full summary question list is passed to the partial without paging.
            var results = await _MBFHIRepository.GetSummaryQuestionsAsync();
            return PartialView(results);
        }
    }
}
