/*
 * Serves JSON endpoints for a mobile or tablet client, and pushes locally stored assessment data
 * to an online server. Incoming forms, sessions and summaries are handed to the repositories, and
 * some saves and logins also send a SignalR message to every connected client. Upload reads the
 * server address from the repository, posts the session first, and only if that returns "true"
 * posts the forms and then the summaries to the same Json routes on the remote side. The
 * GetUsersFromOnline and GetResponsesFromOnline actions pull lists from the remote GetUsers and
 * GetResponses routes and store them locally. A small policy-protected controller at the end only
 * renders a view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MBFHI.Data.Interfaces;
using MBFHI.Hubs;
using MBFHI.Models;
using MBFHI.Models.MobileModels;
using MBFHI.Models.ViewModels;
using MBFHI.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace MBFHI.Controllers
{
    public class JsonController:Controller
    {
        /// <summary>
        /// Broadcasts to all connected clients under the event names "notifMobile", "loginMobile"
        /// and "refreshAssessmentList".
        /// </summary>
        private readonly IHubContext<ChatHub> _hub;
        private readonly IUserService _userService;
        private readonly IMBFHIRepository _MBFHIRepository;
        private readonly ISummaryRepository _summaryRepository;
        private readonly IAddressRepository _addressRepository;

        private DateTime StartDate { get;  set; }
        private DateTime EndDate { get; set; }

        public JsonController(IUserService userService, IHubContext<ChatHub> hub,
            IMBFHIRepository mBFHIRepository, ISummaryRepository summaryRepository, IAddressRepository addressRepository)
        {
            _userService = userService;
            _hub = hub;
            _MBFHIRepository = mBFHIRepository;
            _summaryRepository = summaryRepository;
            _addressRepository = addressRepository;
        }

        /// <summary>
        /// Reads the raw request body instead of model binding and deserializes it as a list of
        /// forms. The first form's SessionCode decides whether the whole batch is saved, so the
        /// body must hold at least one form.
        /// </summary>
        public async Task<ActionResult> SaveFormss()
        {
            string notif = "New forms uploaded from Tab";
            bool result = false;

            using (StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8))
            {
                string json = await reader.ReadToEndAsync();

                var model = JsonConvert.DeserializeObject<List<GeneralForm>>(json);

                // Forms are saved only when their session already exists; otherwise the result
                // stays false and nothing is broadcast.
                var sessionExists = await _summaryRepository.CheckSession(model.First().SessionCode);

                if (sessionExists)
                {
                    result = await _summaryRepository.SaveFormsAsync(model);

                    notif = $"Session: {model.First().SessionCode}<br>Form: {model.First().FormId}<br>Uploaded Successfully!";
                }
                else
                {
                    result = false;
                    notif = "No existing session found.";
                }
            }

            if (result)
            {
                // The hub message is sent only after a successful save, so clients are never told
                // about a rejected batch.
                await _hub.Clients.All.SendAsync("notifMobile", notif);
            }

            return Json(result);
        }
        
        /// <summary>
        /// Looks up one assessment by a fixed code and returns it as JSON.
        /// </summary>
        public async Task<ActionResult> Something()
        {
            var session = await _MBFHIRepository.GetAssessmentByCode("069-202105-001");

            return Json(session);
        }

        /// <summary>
        /// Remote endpoint that UploadSession posts to; the bool it returns is the body that Post
        /// parses.
        /// </summary>
        [HttpPost]
        public async Task<bool> SaveSession([FromBody] AssessmentSession session)
        {
            return await _MBFHIRepository.SaveAssessmentV2(session);
        }

        /// <summary>
        /// Remote endpoint that UploadForms posts to; the bool result is read back as the upload
        /// outcome.
        /// </summary>
        [HttpPost]
        public async Task<bool> SaveForms([FromBody] List<GeneralForm> forms)
        {
            return await _summaryRepository.SaveFormsAsync(forms);
        }

        /// <summary>
        /// Remote endpoint that UploadSummary posts to; the bool result is read back as the upload
        /// outcome.
        /// </summary>
        [HttpPost]
        public async Task<bool> SaveSummaries([FromBody] List<SummaryModel> summaries)
        {
            return await _summaryRepository.SaveSummariesAsync(summaries);
        }

        /// <summary>
        /// Uploads one session and its data to the online URL held by the repository, and reports
        /// the outcome as a JsonModel for the caller to show as a toast.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Upload(string code)
        {
            var baseUrl = await _MBFHIRepository.GetOnlineUrl();

            //Upload Session
            var sessionResult = await UploadSession(baseUrl.Url, code);

            // UploadSession returns Post's text: "true" or "false" when the remote reply parses as
            // a bool, and any other string is an exception message, which the default case reports
            // as a connection failure.
            switch (sessionResult)
            {
                case "true":
                    // Forms go before summaries, and the result is valid only if both calls return
                    // true. An empty forms or summaries list counts as true.
                    var formsUploaded = await UploadForms(baseUrl.Url, code);
                    var summariesUploaded = await UploadSummary(baseUrl.Url, code);

                    var assessments = await _MBFHIRepository.GetAssessmentsAsync();

                    return Json(new JsonModel()
                    {
                        IsValid = formsUploaded && summariesUploaded,
                        Toast = formsUploaded && summariesUploaded ? $"Uploaded successful." : "Uploaded failed."
                    });
                case "false":
                    return Json(new JsonModel()
                    {
                        IsValid = false,
                        Html = "",
                        Toast = "Uploaded failed."
                    });
                default:
                    return Json(new JsonModel
                    {
                        IsValid = false,
                        Html = "",
                        Toast = "Connection failed. Check/Update Online URL"
                    });
            }

            
        }


        /// <summary>
        /// Serializes the local assessment for the code and posts it to the remote SaveSession. On
        /// "true" it calls SetUploaded with 0 and the code.
        /// </summary>
        public async Task<string> UploadSession(string baseUrl, string code)
        {
            var url = baseUrl + "/Json/SaveSession";

            var session = await _MBFHIRepository.GetAssessmentByCode(code);

            var jsonContent = JsonConvert.SerializeObject(session);
            var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            var output = await Post(url, content);

            if(output.Equals("true")) //uploaded
            {
                await _MBFHIRepository.SetUploaded(0, code);
            }

            return output;
        }

        /// <summary>
        /// Posts every form answer for the session to the remote SaveForms and, on a true reply,
        /// calls SetUploaded with 1 and the code.
        /// </summary>
        public async Task<bool> UploadForms(string baseUrl, string code)
        {
            var url = baseUrl + "/Json/SaveForms";

            var forms = await _summaryRepository.GetAnswersBySession(code);
            // Returning true on an empty list lets Upload treat a session without forms as fully
            // uploaded.
            if (forms.Count == 0) return true; // nothing to upload

            var jsonContent = JsonConvert.SerializeObject(forms);
            var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            using (var httpClient = new HttpClient())
            {
                using (var response = await httpClient.PostAsync(url, content))
                {
                    using (HttpContent input = response.Content)
                    {
                        var apiResponse = await input.ReadAsStringAsync();
                        // The remote body must be a JSON boolean; a false reply skips SetUploaded
                        // and falls through to return false.
                        bool output = JsonConvert.DeserializeObject<bool>(apiResponse);

                        if (output) //uploaded
                        {
                            await _MBFHIRepository.SetUploaded(1, code);
                            return output;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same flow as UploadForms but for summaries, posting to SaveSummaries and calling
        /// SetUploaded with 2 on success.
        /// </summary>
        public async Task<bool> UploadSummary(string baseUrl, string code)
        {
            var url = baseUrl + "/Json/SaveSummaries";

            var summaries = await _summaryRepository.GetSummariesAsync(code);
            // An empty summary list counts as uploaded so that it does not fail the combined
            // result in Upload.
            if (summaries.Count == 0) return true; // nothing to upload

            var jsonContent = JsonConvert.SerializeObject(summaries);
            var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            using (var httpClient = new HttpClient())
            {
                using (var response = await httpClient.PostAsync(url, content))
                {
                    using (HttpContent input = response.Content)
                    {
                        var apiResponse = await input.ReadAsStringAsync();
                        bool output = JsonConvert.DeserializeObject<bool>(apiResponse);

                        if (output) //uploaded
                        {
                            await _MBFHIRepository.SetUploaded(2, code);
                            return output;
                        }
                    }
                }
            }

            return false;
        }

        [HttpGet]
        public async Task<List<MBFHIUsers>> GetUsers()
        {
            // Passes an empty string to GetUsersAsync and returns whatever list the repository
            // gives for it.
            return await _MBFHIRepository.GetUsersAsync("");
        }


        /// <summary>
        /// Fetches the user list from the online URL's GetUsers route and saves it locally. The
        /// toast counts every user not saved as a duplicate.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetUsersFromOnline()
        {
            // If no online URL is stored, the null-conditional leaves baseUrl null, and the
            // request goes to the bare "/Json/GetUsers" path.
            var baseUrl = (await _MBFHIRepository.GetOnlineUrl())?.Url;
            var url = baseUrl + "/Json/GetUsers";
            var output = "";
            try
            {
                var response = await new HttpClient().GetAsync(url);
                var jsonResponse = await response.Content.ReadAsStringAsync();
                var users = JsonConvert.DeserializeObject<List<MBFHIUsers>>(jsonResponse);

                var saved = await _MBFHIRepository.SaveUsersAsync(users);

                var totalAttempt = users.Count;
                // SaveUsersAsync returns how many users it stored. For example, 10 fetched and 7
                // saved gives "7/10 Users Saved. 3 duplicates."
                var duplicate = totalAttempt - saved;

                output = $"{saved}/{totalAttempt} Users Saved. {duplicate} duplicates.";

                return Json(new JsonModel
                {
                    IsValid = true,
                    Html = "",
                    Toast = output
                });
            }
            catch (Exception e)
            {
                // Any failure in the fetch, deserialization or save ends here with the same
                // connection toast, whatever the real cause.
                return Json(new JsonModel
                {
                    IsValid = false,
                    Html = "",
                    Toast = $"Connection to Online URL failed. \n Check Online Url"
                });
            }
        }

        [HttpGet]
        public async Task<List<ResponseModel>> GetResponses()
        {
            return await _MBFHIRepository.GetResponsesAsync();
        }


        /// <summary>
        /// Same pull-and-save flow as GetUsersFromOnline, for responses from the remote
        /// GetResponses route. The duplicate count is again the total minus the number saved.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetResponsesFromOnline()
        {
            var baseUrl = (await _MBFHIRepository.GetOnlineUrl())?.Url;
            var url = baseUrl + "/Json/GetResponses";
            var output = "";
            try
            {
                var response = await new HttpClient().GetAsync(url);
                var jsonResponse = await response.Content.ReadAsStringAsync();
                var responses = JsonConvert.DeserializeObject<List<ResponseModel>>(jsonResponse);

                var saved = await _MBFHIRepository.SaveResponses(responses);

                var totalAttempt = responses.Count;
                var duplicate = totalAttempt - saved;

                output = $"{saved}/{totalAttempt} Responses saved. {duplicate} duplicates.";

                return Json(new JsonModel()
                {
                    IsValid = true,
                    Html = "",
                    Toast = output
                });

            }
            catch (Exception e)
            {
                // Every exception is reported with the same message about the online URL.
                return Json(new JsonModel
                {
                    IsValid = false,
                    Html = "",
                    Toast = $"Connection to Online URL failed. \n Check Online Url"
                });
            }
        }

        /// <summary>
        /// Validate existing Users
        /// </summary>
        [HttpPost]
        public async Task<MobileLogin> Login(string username, string password)
        {
            // The service returns a flag and the user. A failed check with a null user gives Code
            // 2, and a failed check with a non-null user gives Code 3.
            var (successful, user) = await _userService.ValidateUserCredentialsAsync(username, password);

            if (successful)
            {
                // Only successful logins are broadcast to connected clients under "loginMobile".
                var notif = $"{user.Username} : {user.Fullname} has logged in.";

                await _hub.Clients.All.SendAsync("loginMobile", notif);

                return new MobileLogin
                {
                    Id = user.Id,
                    Fullname = user.Fullname,
                    Username = user.Username,
                    Code = 1
                };
            }

            if (user == null)
            {
                return new MobileLogin
                {
                    Id = 0,
                    Fullname = "",
                    Username = "",
                    Code = 2
                }; //user or password is null
            }

            return new MobileLogin
            {
                Id = 0,
                Fullname = "",
                Username = "",
                Code = 3
            }; //invalid login
        }

        [HttpGet]
        public async Task<List<Facility>> GetFacilities()
        {
            return await _MBFHIRepository.GetFacilitiesAsync();
        }

        /// <summary>
        /// Each address lookup passes an empty string to its repository method and returns the list
        /// as JSON.
        /// </summary>
        public async Task<List<Province>> GetProvinces()
        {
            return await _addressRepository.GetProvincesAsync("");
        }

        public async Task<List<Muncity>> GetMuncities()
        {
            return await _addressRepository.GetMuncityAsync("");
        }

        public async Task<List<Barangay>> GetBarangays()
        {
            return await _addressRepository.GetBarangaysAsync("");
        }

        /// <summary>
        /// Reads the body itself and deserializes a single assessment session, then saves it and
        /// broadcasts "refreshAssessmentList" on success.
        /// </summary>
        [HttpPost]
        public async Task<bool> SaveForm()
        {
            string notif = "";
            bool result = false;

            using (StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8))
            {
                string json = await reader.ReadToEndAsync();

                var model = JsonConvert.DeserializeObject<AssessmentSession>(json);

                // Adds the server's current hour and minute on top of the incoming time. A
                // CreatedAt at midnight becomes 14:35 when the server clock reads 14:35. A value
                // already at 09:00 becomes 23:35, and a larger sum rolls into the next day.
                model.CreatedAt = model.CreatedAt.AddHours(DateTime.Now.Hour).AddMinutes(DateTime.Now.Minute);
                model.UpdatedAt = model.UpdatedAt.AddHours(DateTime.Now.Hour).AddMinutes(DateTime.Now.Minute);

                result = await _MBFHIRepository.SaveAssessmentAsync(model);

                notif = $"Facility: {model.FacilityName}<br>Session: {model.SessionId}<br>Uploaded Successfully!";
            }

            if (result)
            {
                await _hub.Clients.All.SendAsync("refreshAssessmentList", notif);
            }

            return result;
        }

        [HttpPost]
        public async Task<bool> SaveAllForms([FromBody] List<GeneralForm> forms)
        {
            return await _summaryRepository.SaveFormsAsync(forms);
        }

        /// <summary>
        /// Posts the content and returns "true" or "false" from the JSON boolean reply. Any
        /// exception, including a reply that is not a boolean, is returned as its message text,
        /// which callers must compare against "true" and "false".
        /// </summary>
        public async Task<string> Post(string url, HttpContent content)
        {
            try
            {
                var httpClient = new HttpClient();

                var response = await httpClient.PostAsync(url, content);

                string apiResponse = await response.Content.ReadAsStringAsync();
                var output = JsonConvert.DeserializeObject<bool>(apiResponse);

                // Lower-casing bool.ToString() turns "True" into "true", matching the string cases
                // in Upload's switch.
                return output.ToString().ToLowerInvariant();
            }
            catch (Exception e)
            {
               return e.Message;
            }
        }
    }

    /// <summary>
    /// Only callers who satisfy the "assessor" authorization policy reach this controller, and its
    /// Index action only renders the view.
    /// </summary>
    [Authorize(Policy = "assessor")]
    public class ResponseController : Controller
    {
        public IActionResult Index()
        {
            return View();
        }
    }
}
