/*
 * Serves the summary section of an assessment session to users who meet the "head_assessor"
 * policy, with every read and write going through an ISummaryRepository. Each summary section has
 * a GET action that loads the stored SummaryModel for a session by its step key and returns it as
 * a partial view, with the session code placed in ViewBag for the view. Step turns a section's
 * display name, such as "Step IV", into the matching action name and redirects there. SaveSummary
 * returns a JsonModel holding freshly rendered HTML: the refreshed summaries list when the input
 * is valid, or the step's form when it is not. SubmitSummary and UpdateGeneralForm write through
 * the repository, then redirect or return the repository's result.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MBFHI.Data.Interfaces;
using MBFHI.Models;
using MBFHI.Models.ViewModels;

namespace MBFHI.Controllers
{
    /// <summary>
    /// Every action in the controller requires the authorization policy named "head_assessor", so a
    /// request that fails the policy reaches none of them.
    /// </summary>
    [Authorize(Policy = "head_assessor")]
    public class SummaryController : Controller
    {
        /// <summary>
        /// The controller does no data access of its own; every action reads or writes through this
        /// one repository.
        /// </summary>
        private readonly ISummaryRepository _summaryRepository;

        /// <summary>
        /// The repository is supplied through constructor injection and kept for the controller's
        /// lifetime.
        /// </summary>
        public SummaryController(ISummaryRepository summaryRepository)
        {
            _summaryRepository = summaryRepository;
        }

        /// <summary>
        /// Returns the summaries list for one session as a partial view, so the caller can place
        /// the markup inside an existing page.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> SummariesList(string session)
        {
            var items = await _summaryRepository.GetSummariesAsync(session);
            ViewBag.SessionCode = session;

            return PartialView(items);
        }

        /// <summary>
        /// Maps a section's display name to the action that shows its form, then redirects with the
        /// session in the route values. For example, summary "Step III" sets action to "StepIII"
        /// and redirects to StepIII with the same session. Matching is exact and case-sensitive, so
        /// "step iii" falls to the default.
        /// </summary>
        public IActionResult Step(string session, string summary)
        {
            System.Console.WriteLine(session);
            string action = "";
            switch (summary)
            {
                case "Step I": action = "StepI";
                    break;
                case "Step II": action = "StepII";
                    break;
                case "Step III":action="StepIII";
                    break;
                case "Step IV": action = "StepIV";
                    break;
                case "Step V": action = "StepV";
                    break;
                case "Step VI": action = "StepVI";
                    break;
                case "Step VII": action = "StepVII";
                    break;
                case "Step VIII": action = "StepVIII";
                    break;
                case "Step IX": action = "StepIX";
                    break;
                case "Step X": action = "StepX";
                    break;
                case "Code Compliance": action = "CodeCompliance";
                    break;
                case "Mother-friendly Care": action = "MotherFriendlyCare";
                    break;
                case "HIV and Infant Feeding": action = "HIVBabyFeeding";
                    break;
                // Any name not listed, including a null summary, redirects to an action named
                // NotFound on this controller, and no session value is carried along.
                default: return RedirectToAction("NotFound");
                   
            }

            return RedirectToAction(action,new { session = session });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> SaveSummary(SummaryModel summary)
        {
            // SelectMany is evaluated lazily, so the sequence reflects ModelState at the moment it
            // is enumerated, which is only on the invalid path where it is handed to the view.
            var allErrors = ModelState.Values.SelectMany(x =>x.Errors);            
            // Both the summaries list and the step form read the session from ViewBag.
            ViewBag.SessionCode = summary.SessionCode;
            if (ModelState.IsValid)
            {
                // The posted SummaryModel is copied field by field into the SummaryViewModel that
                // SaveSummary takes. Several fields are renamed on the way: SummaryAns becomes
                // SummaryAnswer, RequiredImprovements becomes ImprovementsRequired and
                // RecommendImprovements becomes ImprovementsRecommended.
                await _summaryRepository.SaveSummary(new SummaryViewModel
                {
                    Id = summary.Id,
                    SessionCode = summary.SessionCode,
                    Step = summary.Step,
                    SummaryAnswer = summary.SummaryAns,
                    Achievements = summary.Achievements,
                    ImprovementsRequired = summary.RequiredImprovements,
                    ImprovementsRecommended = summary.RecommendImprovements
                });
                // The list is loaded again after the save, so the returned HTML already contains
                // the summary that was just written.
                var items = await _summaryRepository.GetSummariesAsync(summary.SessionCode);
                // The response is JSON rather than a redirect. Its Html field is the SummariesList
                // view rendered to a string by Helper.RenderRazorViewToString, so the client can
                // swap that markup into the page and show the Toast text.
                return Json(new JsonModel()
                {
                    IsValid = true,
                    Html = Helper.RenderRazorViewToString(this, "SummariesList", items),
                    Toast = "Summary Saved"
                });
            }
            else
            {
                // The binding errors reach the re-rendered step form through ViewBag.
                ViewBag.Errors = allErrors;
                string actionName = "";
                SummaryModel model = new SummaryModel();
                // Step arrives as the step key, such as "2" or "code", not as the step name. The
                // form is shown again from the stored summary for that step and session, not from
                // the values that were posted.
                switch (summary.Step)
                {
                    // Numeric keys "1" to "10" are passed to GetSummaryByStep as ints, while
                    // "code", "MF" and "hiv" are passed as strings. These are the same keys the
                    // GET actions use. For example, Step "4" renders the "StepIV" view with the
                    // stored step 4 summary for the posted session.
                    case "1":
                        actionName = "StepI";
                        model = await _summaryRepository.GetSummaryByStep(1,summary.SessionCode);
                        break;
                    case "2":
                        actionName = "StepII";
                        model = await _summaryRepository.GetSummaryByStep(2,summary.SessionCode);
                        break;
                    case "3":
                        actionName = "StepIII";
                        model = await _summaryRepository.GetSummaryByStep(3,summary.SessionCode);
                        break;
                    case "4":
                        actionName = "StepIV";
                        model = await _summaryRepository.GetSummaryByStep(4,summary.SessionCode);
                        break;
                    case "5":
                        actionName = "StepV";
                        model = await _summaryRepository.GetSummaryByStep(5, summary.SessionCode);
                        break;
                    case "6":
                        actionName = "StepVI";
                        model = await _summaryRepository.GetSummaryByStep(6, summary.SessionCode);
                        break;
                    case "7":
                        actionName = "StepVII";
                        model = await _summaryRepository.GetSummaryByStep(7, summary.SessionCode);
                        break;
                    case "8":
                        actionName = "StepVIII";
                        model = await _summaryRepository.GetSummaryByStep(8, summary.SessionCode);
                        break;
                    case "9":
                        actionName = "StepIX";
                        model = await _summaryRepository.GetSummaryByStep(9, summary.SessionCode);
                        break;
                    case "10":
                        actionName = "StepX";
                        model = await _summaryRepository.GetSummaryByStep(10, summary.SessionCode);
                        break;
                    case "code":
                        actionName = "CodeCompliance";
                        model = await _summaryRepository.GetSummaryByStep("code", summary.SessionCode);
                        break;
                    case "MF":
                        actionName = "MotherFriendlyCare";
                        model = await _summaryRepository.GetSummaryByStep("MF", summary.SessionCode);
                        break;
                    case "hiv":
                        actionName = "HIVBabyFeeding";
                        model = await _summaryRepository.GetSummaryByStep("hiv", summary.SessionCode);
                        break;
                }
                // The invalid case uses the same JsonModel shape with IsValid set to false, so the
                // client can tell the two outcomes apart. Here Html holds the step view named by
                // actionName, rendered with the model loaded above.
                return Json(new JsonModel()
                {
                    IsValid = false,
                    Html = Helper.RenderRazorViewToString(this, actionName, model),
                    Toast = "Enter Required fields"
                });
            }
        }

        /// <summary>
        /// StepI through StepX each load the summary for their own number, from 1 to 10, and render
        /// the partial view named after the action; they differ only in that key. The key used here
        /// must match the one used in SaveSummary's switch for the same step.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> StepI(string session)
        {
            SummaryModel item = await _summaryRepository.GetSummaryByStep(1, session);
            ViewBag.SessionCode = session;
            return PartialView(item);
        }

        [HttpGet]
        public async Task<IActionResult> StepII(string session)
        {
            SummaryModel item = await _summaryRepository.GetSummaryByStep(2, session);
            ViewBag.SessionCode = session;
            return PartialView(item);
        }

        [HttpGet]
        public async Task<IActionResult> StepIII(string session)
        {
            SummaryModel item = await _summaryRepository.GetSummaryByStep(3, session);
            ViewBag.SessionCode = session;
            return PartialView(item);
        }

        [HttpGet]
        public async Task<IActionResult> StepIV(string session)
        {
            SummaryModel item = await _summaryRepository.GetSummaryByStep(4, session);
            ViewBag.SessionCode = session;
            return PartialView(item);
        }

        [HttpGet]
        public async Task<IActionResult> StepV(string session)
        {
            SummaryModel item = await _summaryRepository.GetSummaryByStep(5, session);
            ViewBag.SessionCode = session;
            return PartialView(item);
        }
        [HttpGet]
        public async Task<IActionResult> StepVI(string session)
        {
            SummaryModel item = await _summaryRepository.GetSummaryByStep(6, session);
            ViewBag.SessionCode = session;
            return PartialView(item);
        }
        [HttpGet]
        public async Task<IActionResult> StepVII(string session)
        {
            SummaryModel item = await _summaryRepository.GetSummaryByStep(7, session);
            ViewBag.SessionCode = session;
            return PartialView(item);
        }
        [HttpGet]
        public async Task<IActionResult> StepVIII(string session)
        {
            SummaryModel item = await _summaryRepository.GetSummaryByStep(8, session);
            ViewBag.SessionCode = session;
            return PartialView(item);
        }
        [HttpGet]
        public async Task<IActionResult> StepIX(string session)
        {
            SummaryModel item = await _summaryRepository.GetSummaryByStep(9, session);
            ViewBag.SessionCode = session;
            return PartialView(item);
        }
        [HttpGet]
        public async Task<IActionResult> StepX(string session)
        {
            SummaryModel item = await _summaryRepository.GetSummaryByStep(10, session);
            ViewBag.SessionCode = session;
            return PartialView(item);
        }

        /// <summary>
        /// The three unnumbered sections use string keys: "code" here, and "MF" and "hiv" in the
        /// next two actions. These strings must stay identical to the cases in SaveSummary.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> CodeCompliance(string session)
        {
            SummaryModel item = await _summaryRepository.GetSummaryByStep("code", session);
            ViewBag.SessionCode = session;
            return PartialView(item);
        }
        [HttpGet]
        public async Task<IActionResult> MotherFriendlyCare(string session)
        {
            SummaryModel item = await _summaryRepository.GetSummaryByStep("MF", session);
            ViewBag.SessionCode = session;
            return PartialView(item);
        }

        [HttpGet]
        public async Task<IActionResult> HIVBabyFeeding(string session)
        {
            SummaryModel item = await _summaryRepository.GetSummaryByStep("hiv", session);
            ViewBag.SessionCode = session;
            return PartialView(item);
        }

        /// <summary>
        /// Renders the combined result for the whole session, loaded through GetFinalSummary rather
        /// than through a per-step lookup.
        /// </summary>
        public async Task<IActionResult> SummaryResults(string session)
        {
            var item = await _summaryRepository.GetFinalSummary(session);
            ViewBag.SessionCode = session;
            return PartialView(item);
        }

        /// <summary>
        /// The antiforgery token is checked, so the posting form must include it.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> SubmitSummary(SummaryViewModel model)
        {
                // The posted view model goes straight to the same repository method that
                // SaveSummary uses. The browser is then sent to the Facility action of the
                // Assessment controller, carrying the same session code.
                await _summaryRepository.SaveSummary(model);
                
                return RedirectToAction("Facility", "Assessment", new {session = model.SessionCode});
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> UpdateGeneralForm(GeneralForm form)
        {
            // The reply is always 200 OK, with the repository's result as the body, so the caller
            // has to read that value to learn whether the update succeeded.
            var isSuccess = await _summaryRepository.UpdateFormAsync(form);
            return Ok(isSuccess);
        }
    }
}
