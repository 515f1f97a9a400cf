/*
 * Reads and writes per-step summaries and the general-form answers of an assessment session, all
 * keyed by the session code. A step is found by its number or by a text key such as "code" or
 * "final". GetFinalSummary returns rows that also carry the facility name.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MBFHI.Models;
using MBFHI.Models.ViewModels;
using MBFHI.Models.ViewModels.Records;

namespace MBFHI.Data.Interfaces
{
    public interface ISummaryRepository
    {
        Task<List<SummaryModel>> GetSummariesAsync(string sessionCode);
        Task<SummaryModel> GetSummaryByStep(int step, string sessionCode);
        Task<SummaryModel> GetSummaryByStep(string step, string sessionCode);
        Task<List<FinalSummaryViewModel>> GetFinalSummary(string session);
        Task<List<GeneralForm>> GetFormsBySession(string sessionCode);
        Task<List<GeneralForm>> GetAnswersBySession(string sessionCode);
        Task<bool> CheckSession(string session);
        Task<bool> SaveFormsAsync(List<GeneralForm> forms);
        Task<bool> UpdateFormAsync(GeneralForm form);
        Task<bool> SaveSummariesAsync(List<SummaryModel> summaries);
        Task SaveSummary(SummaryViewModel model);
    }
}
