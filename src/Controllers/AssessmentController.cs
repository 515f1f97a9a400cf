/*
 * Serves the head assessor's screens for assessment sessions and assessor accounts: paged,
 * searchable lists returned as partial views, a per-facility summary, and GET/POST pairs for
 * removing sessions and for registering, updating, re-passwording or deleting users. Each GET
 * renders a form or confirmation partial. The matching POST, guarded by an antiforgery token,
 * makes the change through the repositories or user service and answers with a JsonModel holding a
 * validity flag, a toast and, on some failures, re-rendered form HTML. After each successful
 * change the SignalR hub tells all connected clients to refresh the affected list. POSTs that
 * change an existing account first go through UserWithinRightsAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.SignalR;
using MBFHI.Data.Interfaces;
using MBFHI.Hubs;
using MBFHI.Models;
using MBFHI.Models.ViewModels;
using MBFHI.Services;

namespace MBFHI.Controllers
{

    /// <summary>
    /// Requests must satisfy the head_assessor policy to reach any action here.
    /// </summary>
    [Authorize(Policy = "head_assessor")]
    public class AssessmentController : Controller
    {

        /// <summary>
        /// Used only to broadcast refresh signals to every connected client after a change; nothing
        /// is sent to a single user.
        /// </summary>
        private readonly IHubContext<ChatHub> _hub;
        private readonly IUserService _userService;
        private readonly IMBFHIRepository _MBFHIRepository;
        private readonly ISummaryRepository _summaryRepository;


        public AssessmentController(
            IUserService userService,
            IHubContext<ChatHub> hub,
            IMBFHIRepository mBFHIRepository,
            ISummaryRepository summaryRepository
            )
        {
            this._hub = hub;
            this._userService = userService;
            this._MBFHIRepository = mBFHIRepository;
            this._summaryRepository = summaryRepository;
        }

        public IActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Loads every assessment, then filters and orders in memory. A search keeps sessions whose
        /// facility name contains the text, ignoring case, so "gen" matches "General Hospital".
        /// Results are newest first and paged eight at a time, and a missing page number means page
        /// 1.
        /// </summary>
        public async Task<IActionResult> GetAssessments(string facility, int? page)
        {
            var assessments = await _MBFHIRepository.GetAssessmentsAsync();
            int pageSize = 8;

            // search
            if (!string.IsNullOrEmpty(facility))
            {
                assessments = assessments.Where(x => x.FacilityName.Contains(facility, StringComparison.OrdinalIgnoreCase)).ToList();
                // Set only when a search was given, so the partial can show the active search.
                ViewBag.CurrentSearch = facility;
            }

            var assessmentsOrdered = assessments.OrderByDescending(x => x.CreatedAt).ToList();

            return PartialView(
                    PaginatedList<AssessmentSession>.CreateAsync(
                    assessmentsOrdered, Helpers.Action(ControllerContext), page ?? 1, pageSize));
        }



        public IActionResult Home()
        {
            return View();
        }
        public IActionResult Results()
        {
            return View();
        }

        public async Task<IActionResult> ResultsPartial(string q)
        {
            return PartialView();
        }


        /// <summary>
        /// The session, its forms and its step summaries are all looked up by the same session
        /// code.
        /// </summary>
        public async Task<IActionResult> Facility(string session)
        {
            var assessment = await _MBFHIRepository.GetAssessmentByCode(session);
            var forms = await _summaryRepository.GetFormsBySession(session);
            var summaries = await _summaryRepository.GetSummariesAsync(session);

            var summary = new FacilityAssessmentModel
            {
                Session = assessment,
                Forms = forms,
                Steps = summaries.Count
            };

            // Fourteen summaries count as a finished assessment. Only then is the end date shown,
            // taken from the summary whose step is "final" and formatted as full month name,
            // two-digit day and four-digit year.
            if (summaries.Count == 14)
            {
                ViewBag.EndAssessment = summaries.FirstOrDefault(x => x.Step == "final").CreatedAt.ToString("MMMM dd, yyyy");
            }

            return View(summary);
        }

        [HttpGet]
        public IActionResult Remove(string code, string facility)
        {
            // The confirmation partial gets the session code and facility name through ViewBag;
            // its form posts the code back as "session".
            ViewBag.Session = code;
            ViewBag.Facility = facility;
            return PartialView();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Remove(string session)
        {
            await _MBFHIRepository.DeleteSessionByCode(session);
            await _hub.Clients.All.SendAsync("refreshAssessmentList");
            return Json(new JsonModel
            {
                IsValid = true,
                Toast = "Delete Successful"
            });
        }

        public IActionResult ViewUsers()
        {

            return View();
        }
        /// <summary>
        /// The name filter is applied by the repository; only accounts designated "assessor" are
        /// kept afterwards, nine per page.
        /// </summary>
        public async Task<IActionResult> ViewUsersPartial(string name, int? page)
        {
            ViewBag.Search = name;
            var users = await _MBFHIRepository.GetUsersAsync(name);
            int pageSize = 9;

            return PartialView(
                  PaginatedList<MBFHIUsers>.CreateAsync(
                  users.Where(x => x.Designation == "assessor").ToList(), Helpers.Action(ControllerContext), page ?? 1, pageSize));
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
            // The query is deferred, so the errors are read only when the view enumerates
            // ViewBag.Errors.
            var errors = ModelState.Values.SelectMany(x => x.Errors);
            if (ModelState.IsValid)
            {
                // Assessors get level 3 and any other designation gets level 2;
                // UserWithinRightsAsync later compares against this level.
                user.Level = user.Designation == "assessor" ? 3 : 2;
                await _userService.RegisterUserAsync(user);
                await _hub.Clients.All.SendAsync("refreshUsersList");
                return Json(new JsonModel
                {
                    IsValid = ModelState.IsValid,
                    Toast = "success: " + user.Fullname + " was registered"
                });
            }

            // On failure the Register form is rendered again with the posted values and errors,
            // and sent as HTML inside the JSON for the client to swap in.
            ViewBag.Errors = errors;
            return Json(new JsonModel
            {
                IsValid = ModelState.IsValid,
                Html = Helper.RenderRazorViewToString(this, "Register", user),
                Toast = ""
            });
        }

        [HttpGet]
        public async Task<IActionResult> ChangePassword(int id)
        {
            var user = await _MBFHIRepository.GetUserAsync(id);
            return PartialView(
                new ChangePassModel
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
            // The rights check comes before validation, so an out-of-reach account is refused even
            // when the form is valid.
            if (await UserWithinRightsAsync(model.Id) == null)
                return Forbid();
            var errors = ModelState.Values.SelectMany(x => x.Errors);
            if (ModelState.IsValid)
            {

                await _userService.ChangeUserPasswordAsync(model);
                await _hub.Clients.All.SendAsync("refreshUsersList");
                return Json(new JsonModel
                {
                    IsValid = ModelState.IsValid,
                    Toast = "Password was changed"
                });
            }

            ViewBag.Errors = errors;
            // Unlike Register and UpdateUser, a failed change returns no form HTML.
            return Json(new JsonModel
            {
                IsValid = ModelState.IsValid,
                Toast = ""
            });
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
            var target = await UserWithinRightsAsync(model.Id);
            if (target == null)
                return Forbid();
            // The level stays the stored one; the form's hidden field is not trusted.
            model.Level = target.Level;
            var errors = ModelState.Values.SelectMany(x => x.Errors);
            // Password fields are dropped from validation so an update can pass without a new
            // password.
            ModelState.Remove("Password");
            ModelState.Remove("ConfirmPassword");
            if (ModelState.IsValid)
            {
                var message = await _userService.UpdateUserAsync(model);
                // The service's answer starts with its outcome before the first colon; "success:
                // ..." splits to "success", and any other answer is reported as a duplicate
                // username.
                if (message.Split(":")[0].Equals("success"))
                {
                    await _hub.Clients.All.SendAsync("refreshUsersList");

                    return Json(new JsonModel
                    {
                        IsValid = ModelState.IsValid,
                        Toast = message
                    });
                }

                ModelState.AddModelError("Username", "Username already exist");
                return Json(new JsonModel
                {
                    IsValid = false,
                    Html = Helper.RenderRazorViewToString(this, "UpdateUser", model),
                    Toast = message
                });
            }

            return Json(new JsonModel
            {
                IsValid = ModelState.IsValid,
                Html = Helper.RenderRazorViewToString(this, "UpdateUser", model),
                Toast = ""
            });

        }

        [HttpGet]
        public IActionResult Delete(int id, string name)
        {
            ViewBag.Name = name;
            // The account id itself is the partial's model.
            return PartialView(id);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Delete(int userId)
        {
            if (await UserWithinRightsAsync(userId) == null)
                return Forbid();
            await _MBFHIRepository.DeleteUserAsync(userId);
            await _hub.Clients.All.SendAsync("refreshUsersList");

            return Json(new JsonModel
            {
                IsValid = true,
                Toast = "Delete Successful"
            });
        }

        /// <summary>
        /// The account when its level is not above the signed-in user's, as only those may be
        /// changed here; null otherwise, or when no account has this id.
        /// </summary>
        private async Task<UpdateUserModel> UserWithinRightsAsync(int id)
        {
            var user = await _MBFHIRepository.GetUserAsync(id);
            // Compares the stored level with the signed-in user's "level" claim, which must parse
            // as an integer. With a claim of 2, accounts at levels 2 and 3 are returned and a
            // level-1 account gives null.
            return user != null && user.Level >= int.Parse(User.FindFirstValue("level")) ? user : null;
        }

    }
}
