/*
 * End-to-end tests of the head assessor's screens for one assessment session. NewSession posts a
 * session with three answers as JSON, then each test signs in a level-2 user and walks one screen.
 * The screens covered are the paged assessment search, the facility page with its step count, and
 * the step forms that save a summary together with edited answers. Also covered are the final
 * results, the JSON save that returns either a list or the form again, a rejected oversize answer,
 * and session removal with a SignalR refresh. Results are checked both in the returned HTML and
 * directly through the repositories.
 */
using System.Net;
using System.Net.Http.Json;
using MBFHI.Data.Interfaces;

namespace MBFHI.Tests;

public class AssessmentScreensTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;

    public AssessmentScreensTests(AppFactory app) => _app = app;

    /// <summary>A facility and a session with three answers (1.1, 1.2 with key points, code.1), sent as the tablet does.</summary>
    public static async Task<(string Code, string Facility)> NewSession(AppFactory app, string? createdAt = null)
    {
        // The facility name is later searched by its last eight characters, so each call must
        // produce a name of its own.
        var facility = AppFactory.Unique("Hospital ");
        // LAST_INSERT_ID in the same command returns the id of the row just inserted.
        var facilityId = Convert.ToInt32(await app.Sql("INSERT INTO mbfhi.facility (name) VALUES (@n); SELECT LAST_INSERT_ID();", ("@n", facility)));
        var code = AppFactory.Unique("S-");
        // The answers are filed under a level-3 account, whose id goes into AssessorId.
        var assessor = await app.NewUser(3);
        var form = (string key, string response, string points, string text) => new
        {
            FormId = "F1", AssessorId = assessor.Id, WardNo = "1", QuestionNo = "1", SubQuestionNo = "", Response = response,
            ResponseKeyPoint = points, ResponseText = text, Key = key, RespondentNo = 1
        };
        // "1.1" has a plain response, "1.2" has none but carries key points and texts, and
        // "code.1" belongs to Code Compliance. That is why the step theory expects 2, 1 and 0
        // answers for Step I, Code Compliance and Step V.
        var session = new
        {
            AssessmentNo = 1, FacilityId = facilityId, FacilityName = facility, SessionId = code,
            CreatedAt = createdAt ?? "2026-12-01T00:00:00", UpdatedAt = createdAt ?? "2026-12-01T00:00:00",
            Forms = new[] { form("1.1", "yes", "", "posted"), form("1.2", "", "a,b", "one,two"), form("code.1", "no", "", "") }
        };
        // Sent by a client that is not signed in; the reply body is a JSON boolean that must be
        // true.
        var saved = await app.CreateClient().PostAsJsonAsync("/Json/SaveForm", session);
        Assert.True(await saved.Content.ReadFromJsonAsync<bool>());
        return (code, facility);
    }

    [Fact]
    public async Task Assessments_FoundByPartOfFacilityName_EightAPageNewestFirst()
    {
        var head = await _app.SignedIn(2, "head assessor");
        var (code, facility) = await NewSession(_app);
        // Reuses the first session's facility so the extra rows all match the same name search.
        var facilityId = await _app.Sql("SELECT facility_id FROM mbfhi.assessment_session WHERE session_id = @c", ("@c", code));
        // Eight more sessions, each created one day later than the one before, give nine rows in
        // all: eight on page 1 and one on page 2, with -8 the newest.
        for (var i = 1; i <= 8; i++)
            await _app.Sql($"INSERT INTO mbfhi.assessment_session VALUES (0, {i}, @f, @s, 0, '2026-12-0{i + 1} 00:00:00', NOW())", ("@f", facilityId!), ("@s", code + "-" + i));

        // Page 1 searches an upper-cased tail of the name, so the search must match part of the
        // name regardless of case.
        var first = await head.GetStringAsync($"/Assessment/GetAssessments?facility={facility[^8..].ToUpper()}");
        var second = await head.GetStringAsync($"/Assessment/GetAssessments?facility={facility[^8..]}&page=2");

        // Split gives one piece more than there are "<tr>" tags, so this expects nine tags: eight
        // session rows and one other.
        Assert.Equal(8, first.Split("<tr>").Length - 2);
        // Newest first: -8 was created last, so it must appear before -7.
        Assert.True(first.IndexOf(code + "-8") < first.IndexOf(code + "-7"));
        Assert.Contains("Page 1 of 2", first);
        // The closing quote makes this match the bare code rather than code-1 and the others; the
        // oldest session sits alone on page 2.
        Assert.Contains($"session={code}\"", second);
        Assert.Contains($"/Json/Upload?code={code}", second);
    }

    [Fact]
    public async Task Facility_ShowsSessionFormsCountStepsAndEndDate()
    {
        var head = await _app.SignedIn(2, "head assessor");
        var (code, facility) = await NewSession(_app);

        var page = await head.GetStringAsync($"/Assessment/Facility?session={code}");
        Assert.Contains(facility, page);
        Assert.Contains("Tester", page);
        // Fourteen steps in all, with no summary saved yet.
        Assert.Contains("0 of 14", page);
        // Step names go into links URL-encoded, a space becoming %20.
        Assert.Contains("summary=Code%20Compliance", page);
        Assert.Contains("summary=HIV%20and%20Infant%20Feeding", page);
        Assert.DoesNotContain("Ended", page);

        // One summary row for each of the fourteen step keys ends the session, and the page then
        // shows the current date after "Ended".
        foreach (var step in new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "code", "MF", "hiv", "final" })
            await _app.Sql("INSERT INTO mbfhi.summary (step, session_code) VALUES (@s, @c)", ("@s", step), ("@c", code));
        page = await head.GetStringAsync($"/Assessment/Facility?session={code}");
        Assert.Contains("14 of 14", page);
        Assert.Contains("Ended " + DateTime.Now.ToString("MMMM dd, yyyy"), page);
    }

    [Theory]
    [InlineData("Step I", "/Summary/StepI", "1", 2)]
    [InlineData("Code Compliance", "/Summary/CodeCompliance", "code", 1)]
    [InlineData("Step V", "/Summary/StepV", "5", 0)]
    public async Task Step_ShowsAnswersAndSavesSummaryAndAnswers(string name, string action, string key, int answers)
    {
        var head = await _app.SignedIn(2, "head assessor");
        var (code, _) = await NewSession(_app);

        // Step maps the display name to its own action and redirects; "Code Compliance" goes to
        // /Summary/CodeCompliance, which renders with Step "code".
        var redirect = await head.GetAsync($"/Summary/Step?session={code}&summary={name}");
        Assert.StartsWith(action, redirect.Headers.Location?.OriginalString);
        var page = await head.GetStringAsync(redirect.Headers.Location!.OriginalString);
        // Each answer renders one input whose name ends in "].Id", so counting those counts the
        // step's answers.
        Assert.Equal(answers, page.Split("].Id\"").Length - 1);
        Assert.Contains($"name=\"Step\" value=\"{key}\"", page);

        var repository = _app.Get<ISummaryRepository>();
        // Numeric keys go through the int overload and text keys through the string one.
        var read = async () => (int.TryParse(key, out var n) ? await repository.GetSummaryByStep(n, code) : await repository.GetSummaryByStep(key, code)).FormsSummaries;
        var forms = await read();
        var fields = new Dictionary<string, string>
        {
            ["SessionCode"] = code, ["Step"] = key, ["SummaryAnswer"] = "true",
            ["Achievements"] = "achieved", ["ImprovementsRequired"] = "required", ["ImprovementsRecommended"] = "recommended"
        };
        // Answers with a Response get it replaced. Those without, like 1.2, get two key points and
        // one text, which should be stored as "x,y" and "t1".
        for (var i = 0; i < forms.Count; i++)
        {
            fields[$"GeneralForm[{i}].Id"] = forms[i].Id.ToString();
            if (forms[i].Response != "")
                fields[$"GeneralForm[{i}].Response"] = "edited";
            else
            {
                fields[$"GeneralForm[{i}].ResponseKeyPointArr[0]"] = "x";
                fields[$"GeneralForm[{i}].ResponseKeyPointArr[1]"] = "y";
                fields[$"GeneralForm[{i}].ResponseTextArr[0]"] = "t1";
            }
        }
        // One post saves the summary and every listed answer, then redirects back to the facility
        // page.
        var saved = await AppFactory.Post(head, "/Summary/SubmitSummary", fields);

        Assert.Equal($"/Assessment/Facility?session={code}", saved.Headers.Location?.OriginalString);
        var summary = (await repository.GetSummariesAsync(code)).Single();
        Assert.Equal(key, summary.Step);
        // The saved step now counts toward the fourteen.
        Assert.Contains("1 of 14", await head.GetStringAsync($"/Assessment/Facility?session={code}"));
        var final = (await repository.GetFinalSummary(code)).Single();
        Assert.Equal(("achieved", "required", "recommended", true), (final.Achievements, final.ImprovementsRequired, final.ImprovementsRecommended, final.SummaryAns));
        // Every answer of the step must carry one of the two edits made above.
        Assert.All(await read(), f => Assert.True(f.Response == "edited" || (f.ResponseKeyPoint == "x,y" && f.ResponseText == "t1")));
    }

    [Fact]
    public async Task UnknownStep_Answers404_AndSummaryResultsSavesFinal()
    {
        // This client follows redirects, so the statuses checked are those of the final page.
        var head = _app.CreateClient(new() { AllowAutoRedirect = true });
        var user = await _app.NewUser(2);
        await AppFactory.Post(head, "/Account/Login", new() { ["username"] = user.Username, ["password"] = "secret1" });
        var (code, facility) = await NewSession(_app);

        // "Step XI" is not among the known step names.
        Assert.Equal(HttpStatusCode.NotFound, (await head.GetAsync($"/Summary/Step?session={code}&summary=Step XI")).StatusCode);

        Assert.Contains("name=\"Step\" value=\"final\"", await head.GetStringAsync($"/Summary/SummaryResults?session={code}"));
        // Only Achievements is sent, yet the save still goes through, as the results page then
        // shows the text.
        await AppFactory.Post(head, "/Summary/SubmitSummary", new() { ["SessionCode"] = code, ["Step"] = "final", ["Achievements"] = "all done" });
        var results = await head.GetStringAsync($"/Summary/SummaryResults?session={code}");
        Assert.Contains("all done", results);
        Assert.Contains(facility, results);
    }

    [Fact]
    public async Task SaveSummary_AnswersListOrStepFormAgain_AndUpdateGeneralFormSavesResponse()
    {
        var head = await _app.SignedIn(2, "head assessor");
        var (code, _) = await NewSession(_app);

        // A valid save answers isValid true, with HTML that names Step II.
        var valid = await AppFactory.PostJson(head, "/Summary/SaveSummary", new() { ["SessionCode"] = code, ["Step"] = "2", ["Achievements"] = "kept" });
        Assert.True(valid.GetProperty("isValid").GetBoolean());
        Assert.Contains("Step II", valid.GetProperty("html").GetString());
        Assert.Equal("kept", (await _app.Get<ISummaryRepository>().GetSummariesAsync(code)).Single().Achievements);

        // "maybe" cannot bind to the bool SummaryAns. The reply carries the toast and the Step V
        // form drawn again with the session code kept.
        var invalid = await AppFactory.PostJson(head, "/Summary/SaveSummary", new() { ["SessionCode"] = code, ["Step"] = "5", ["SummaryAns"] = "maybe" });
        Assert.False(invalid.GetProperty("isValid").GetBoolean());
        Assert.Equal("Enter Required fields", invalid.GetProperty("toast").GetString());
        Assert.Contains("<h1>Step V</h1>", invalid.GetProperty("html").GetString());
        Assert.Contains($"name=\"SessionCode\" value=\"{code}\"", invalid.GetProperty("html").GetString());

        var form = (await _app.Get<ISummaryRepository>().GetSummaryByStep(1, code)).FormsSummaries.First();
        // UpdateGeneralForm changes one answer by Id and answers a JSON boolean.
        var updated = await AppFactory.Post(head, "/Summary/UpdateGeneralForm", new() { ["Id"] = form.Id.ToString(), ["Response"] = "changed" });
        Assert.True(await updated.Content.ReadFromJsonAsync<bool>());
        Assert.Equal("changed", (await _app.Get<ISummaryRepository>().GetSummaryByStep(1, code)).FormsSummaries.First().Response);
    }

    [Fact]
    public async Task SubmitSummary_WithAnAnswerTooLongToStore_SavesNothing()
    {
        var head = await _app.SignedIn(2, "head assessor");
        var (code, _) = await NewSession(_app);
        var form = (await _app.Get<ISummaryRepository>().GetSummaryByStep(1, code)).FormsSummaries.First();

        // A 70000-character ResponseText is longer than the column can store, so the request fails
        // with a 500.
        var failed = await AppFactory.Post(head, "/Summary/SubmitSummary", new()
        {
            ["SessionCode"] = code, ["Step"] = "1", ["Achievements"] = "a",
            ["GeneralForm[0].Id"] = form.Id.ToString(), ["GeneralForm[0].Response"] = "yes", ["GeneralForm[0].ResponseText"] = new string('x', 70000)
        });

        Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
        // No summary row is left behind, so the summary and answer writes succeed or fail
        // together.
        Assert.Empty(await _app.Get<ISummaryRepository>().GetSummariesAsync(code));
    }

    [Fact]
    public async Task Remove_DeletesSessionFormsAndSummaries_AndRefreshesLists()
    {
        var head = await _app.SignedIn(2, "head assessor");
        var (code, facility) = await NewSession(_app);
        // A summary row is added so removal is shown to clear summaries too.
        await _app.Sql("INSERT INTO mbfhi.summary (step, session_code) VALUES ('1', @c)", ("@c", code));
        // Listening starts before the removal so the broadcast cannot be missed.
        var heard = await _app.Listen("refreshAssessmentList");

        // The GET returns a confirmation form holding the code as an input value.
        Assert.Contains($"value=\"{code}\"", await head.GetStringAsync($"/Assessment/Remove?code={code}&facility={facility}"));
        var removed = await AppFactory.PostJson(head, "/Assessment/Remove", new() { ["session"] = code });

        Assert.True(removed.GetProperty("isValid").GetBoolean());
        await AppFactory.Heard(heard, "refreshAssessmentList");
        Assert.Null(await _app.Get<IMBFHIRepository>().GetAssessmentByCode(code));
        // COUNT(*) comes back as a long, hence 0L.
        Assert.Equal(0L, await _app.Sql("SELECT COUNT(*) FROM mbfhi.general_form WHERE session_code = @c", ("@c", code)));
        Assert.Empty(await _app.Get<ISummaryRepository>().GetSummariesAsync(code));
    }
}
