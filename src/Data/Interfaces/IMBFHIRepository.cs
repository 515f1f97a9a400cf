/*
 * Data access for users, assessment sessions with their forms, facilities, response texts, summary
 * questions, designations and the online URL. Bulk saves of users or responses return a count,
 * while single saves return whether they succeeded. Sessions are looked up and deleted by their
 * string code.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MBFHI.Models;
using MBFHI.Models.ViewModels;

namespace MBFHI.Data.Interfaces
{
    public interface IMBFHIRepository
    {
        Task<List<MBFHIUsers>> GetUsersAsync(string q);
        Task<MBFHIUsers> GetUserAsync(string username);
        /// <summary>
        /// The id overload returns an UpdateUserModel rather than the entity, unlike the username
        /// overload above it.
        /// </summary>
        Task<UpdateUserModel> GetUserAsync(int id);
        Task DeleteUserAsync(int id);
        Task ChangePasswordAsync(int id, string password);
        Task<bool> UpdateUserLoginAsync(int id);
        Task<int> SaveUsersAsync(List<MBFHIUsers> users);
        Task<bool> SaveUserAsync(MBFHIUsers user);
        Task<bool> UpdateUserAsync(MBFHIUsers user);
        Task<bool> SaveAssessmentV2(AssessmentSession session);
        Task<bool> SaveAssessmentAsync(AssessmentSession session);
        Task<List<AssessmentSession>> GetAssessmentsAsync();
        Task<AssessmentSession> GetAssessmentByCode(string sessionCode);
        Task<List<Facility>> GetFacilitiesAsync();
        Task<List<ResponseModel>> GetResponsesAsync();
        Task<ResponseModel> GetResponseAsync(int id);
        Task<bool> SaveResponse(ResponseModel response);
        Task<int> SaveResponses(List<ResponseModel> responses);
        Task<string> AddResponse(string text);
        Task<string> DeleteResponseById(int id);
        Task DeleteSessionByCode(string session);
        Task SetUploaded(int table, string code);
        Task<List<SummaryQuestionsModel>> GetSummaryQuestionsAsync();
        Task<List<string>> GetDesignationsAsync();
        Task<UrlModel> GetOnlineUrl();
    }
}
