/*
 * Drives the JSON endpoints that the tablet app calls, using an in-process HTTP client from the
 * shared AppFactory. Results are checked in the response bodies and also directly in the database
 * through _app.Sql and resolved services. Each test seeds its own rows with AppFactory.Unique
 * names, so tests sharing the fixture and database don't collide on lookups or counts. Login is
 * checked by numeric code, and the address lists and facilities by their contents. The save
 * endpoints are checked by row counts keyed on the session code.
 */
using System.Net.Http.Json;
using System.Text.Json;
using MBFHI.Data.Interfaces;
using MBFHI.Models;
using MBFHI.Services;

namespace MBFHI.Tests;

public class JsonControllerTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;
    private readonly HttpClient _client;

    public JsonControllerTests(AppFactory app)
    {
        _app = app;
        _client = app.CreateClient();
    }

    /// <summary>
    /// Posts form-encoded credentials and returns only the numeric code field of the JSON reply;
    /// GetProperty throws if the reply has no code, so every login outcome must carry one.
    /// </summary>
    private async Task<int> LoginCode(string username, string password)
    {
        var response = await _client.PostAsync("/Json/Login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = username,
            ["password"] = password
        }));
        var json = await response.Content.ReadFromJsonAsync<JsonElement>();
        return json.GetProperty("code").GetInt32();
    }

    [Fact]
    public async Task Login_AnswersCodeForEachCase()
    {
        var username = AppFactory.Unique("tab");
        await _app.Get<IUserService>().RegisterUserAsync(new MBFHIUsers
        {
            Username = username, Password = "secret1", Fname = "Tab", Lname = "User", Designation = "assessor", Level = 3
        });

        // The codes exercised are 1 for a correct password, 2 for an unknown user or an empty
        // password, and 3 for a known user with a wrong password.
        Assert.Equal(1, await LoginCode(username, "secret1"));
        Assert.Equal(2, await LoginCode(AppFactory.Unique("nobody"), "secret1"));
        Assert.Equal(2, await LoginCode(username, ""));
        Assert.Equal(3, await LoginCode(username, "wrong"));
        // A successful login must also stamp last_login; only that it is non-null is checked, not
        // its value.
        Assert.NotNull(await _app.Sql("SELECT last_login FROM mbfhi.users WHERE username = @u", ("@u", username)));
    }

    [Fact]
    public async Task AddressLists_ServeAllAndFilterByName()
    {
        var name = AppFactory.Unique("Prov");
        // LAST_INSERT_ID in the same batch returns the new key, which chains province to muncity
        // to barangay so the lists below can be matched by id.
        var provinceId = Convert.ToInt32(await _app.Sql("INSERT INTO mbfhi.province (name) VALUES (@n); SELECT LAST_INSERT_ID();", ("@n", name)));
        var muncityId = Convert.ToInt32(await _app.Sql("INSERT INTO mbfhi.muncity (name, province_id) VALUES (@n, @p); SELECT LAST_INSERT_ID();", ("@n", name + "Town"), ("@p", provinceId)));
        await _app.Sql("INSERT INTO mbfhi.barangay (name, muncity_id) VALUES (@n, @m)", ("@n", name + "Brgy"), ("@m", muncityId));

        // The Get endpoints return every row, so the seeded rows are looked for with Contains
        // instead of comparing whole lists.
        var provinces = await _client.GetFromJsonAsync<List<Province>>("/Json/GetProvinces");
        var muncities = await _client.GetFromJsonAsync<List<Muncity>>("/Json/GetMuncities");
        var barangays = await _client.GetFromJsonAsync<List<Barangay>>("/Json/GetBarangays");
        Assert.Contains(provinces!, x => x.Id == provinceId && x.Name == name);
        Assert.Contains(muncities!, x => x.Id == muncityId && x.ProvinceId == provinceId);
        Assert.Contains(barangays!, x => x.Name == name + "Brgy" && x.MuncityId == muncityId);

        var address = _app.Get<IAddressRepository>();
        // The repository's name filters are checked separately: each unique name must match
        // exactly one row, and for provinces the result is compared as a one-element sequence of
        // names.
        Assert.Equal(new[] { name }, (await address.GetProvincesAsync(name)).Select(x => x.Name));
        Assert.Single(await address.GetMuncityAsync(name + "Town"));
        Assert.Single(await address.GetBarangaysAsync(name + "Brgy"));
    }

    /// <summary>
    /// Builds one answer row as an anonymous object whose property names are what the JSON binder
    /// maps; between calls only SessionCode, Key and Response vary.
    /// </summary>
    private object Form(string code, string key, string response) => new
    {
        FormId = "F9", AssessorId = 1, WardNo = "2", QuestionNo = "3", SubQuestionNo = "", Response = response,
        ResponseKeyPoint = "", ResponseText = "note", Key = key, RespondentNo = 4, SessionCode = code, CreatedAt = "2026-12-02T08:00:00"
    };

    /// <summary>
    /// MySQL returns COUNT(*) as a long, hence the cast; the table name is interpolated while the
    /// code stays a parameter.
    /// </summary>
    private async Task<long> Count(string table, string code) =>
        (long)(await _app.Sql($"SELECT COUNT(*) FROM mbfhi.{table} WHERE session_code = @c", ("@c", code)))!;

    [Fact]
    public async Task SaveForm_StoresSessionWithAnswers_AndSaveFormss_AddsAnswersOnlyToKnownSessions()
    {
        // Listening starts before NewSession so that the refreshAssessmentList broadcast raised
        // during the save can be heard afterwards.
        var assessments = await _app.Listen("refreshAssessmentList", 1);
        var before = DateTime.Now;
        var (code, _) = await AssessmentScreensTests.NewSession(_app);
        var after = DateTime.Now;
        await AppFactory.Heard(assessments, "refreshAssessmentList");
        Assert.Equal(3, await Count("general_form", code));
        // The tablet sends the date alone; the hour and minute of the upload are added.
        var created = (DateTime)(await _app.Sql("SELECT created_at FROM mbfhi.assessment_session WHERE session_id = @c", ("@c", code)))!;
        // The bounds come from the clock read just before and after the save, at minute precision,
        // which matches a stored value that carries only an hour and minute.
        Assert.InRange(created, new DateTime(2026, 12, 1, before.Hour, before.Minute, 0), new DateTime(2026, 12, 1, after.Hour, after.Minute, 0));

        var mobile = await _app.Listen("notifMobile", 1);
        // SaveFormss appends to an existing session: the count goes from three to four and a
        // notifMobile broadcast follows.
        var more = await _client.PostAsJsonAsync("/Json/SaveFormss", new[] { Form(code, "2.1", "yes") });
        Assert.True(await more.Content.ReadFromJsonAsync<bool>());
        await AppFactory.Heard(mobile, "notifMobile");
        Assert.Equal(4, await Count("general_form", code));

        var unknown = AppFactory.Unique("S-");
        // For a session code that was never saved, the endpoint answers false and writes nothing.
        var refused = await _client.PostAsJsonAsync("/Json/SaveFormss", new[] { Form(unknown, "2.1", "yes") });
        Assert.False(await refused.Content.ReadFromJsonAsync<bool>());
        Assert.Equal(0, await Count("general_form", unknown));
    }

    [Fact]
    public async Task SaveSessionFormsAndSummaries_BindTheJsonBody()
    {
        var code = AppFactory.Unique("S-");
        var session = new { AssessmentNo = 2, FacilityId = 1, SessionId = code, Uploaded = true, CreatedAt = "2026-12-03T09:00:00" };

        Assert.True(await (await _client.PostAsJsonAsync("/Json/SaveSession", session)).Content.ReadFromJsonAsync<bool>());
        // Posting the same session a second time must still answer true.
        Assert.True(await (await _client.PostAsJsonAsync("/Json/SaveSession", session)).Content.ReadFromJsonAsync<bool>());
        // Counting rows with uploaded = 1 and the exact created_at shows that the repeat post left
        // a single row and that the body's fields were bound as sent.
        Assert.Equal(1L, await _app.Sql("SELECT COUNT(*) FROM mbfhi.assessment_session WHERE session_id = @c AND uploaded = 1 AND created_at = '2026-12-03 09:00:00'", ("@c", code)));

        Assert.True(await (await _client.PostAsJsonAsync("/Json/SaveForms", new[] { Form(code, "1.1", "yes") })).Content.ReadFromJsonAsync<bool>());
        Assert.True(await (await _client.PostAsJsonAsync("/Json/SaveAllForms", new[] { Form(code, "1.2", "no") })).Content.ReadFromJsonAsync<bool>());
        // SaveForms and SaveAllForms each add their one row, and the response filter counts both.
        Assert.Equal(2L, await _app.Sql("SELECT COUNT(*) FROM mbfhi.general_form WHERE session_code = @c AND response IN ('yes', 'no')", ("@c", code)));

        var summary = new { Step = "3", SummaryAns = true, Achievements = "a", RequiredImprovements = "r", RecommendImprovements = "c", SessionCode = code, CreatedAt = "2026-12-03T09:00:00", UpdatedAt = "2026-12-03T09:00:00" };
        Assert.True(await (await _client.PostAsJsonAsync("/Json/SaveSummaries", new[] { summary })).Content.ReadFromJsonAsync<bool>());
        var saved = Assert.Single(await _app.Get<ISummaryRepository>().GetSummariesAsync(code));
        Assert.Equal(("a", "r", "c", true), (saved.Achievements, saved.RequiredImprovements, saved.RecommendImprovements, saved.SummaryAns));
        // The with expression copies the anonymous object with only Achievements changed; at 70000
        // characters the endpoint answers false in the body.
        var tooLong = summary with { Achievements = new string('x', 70000) };
        Assert.False(await (await _client.PostAsJsonAsync("/Json/SaveSummaries", new[] { tooLong })).Content.ReadFromJsonAsync<bool>());
    }

    [Fact]
    public async Task GetFacilities_ShowsAmpersandAsAnd_AndSomethingReadsItsSession()
    {
        var name = AppFactory.Unique("Mother & Child ");
        var id = Convert.ToInt32(await _app.Sql("INSERT INTO mbfhi.facility (name) VALUES (@n); SELECT LAST_INSERT_ID();", ("@n", name)));
        // INSERT IGNORE turns a duplicate-key error into a skipped row, so rerunning with the
        // fixed session id does not fail.
        await _app.Sql("INSERT IGNORE INTO mbfhi.assessment_session VALUES (0, 1, @f, '069-202105-001', 0, NOW(), NOW())", ("@f", id));

        var facilities = await _client.GetFromJsonAsync<List<Facility>>("/Json/GetFacilities");
        var session = await _client.GetFromJsonAsync<JsonElement>("/Json/Something");

        // The stored name keeps its ampersand, and GetFacilities must return it replaced with
        // "and".
        Assert.Contains(facilities!, x => x.Id == id && x.Name == name.Replace("&", "and"));
        // Something is read as raw JSON, and only its camel-cased sessionId is checked.
        Assert.Equal("069-202105-001", session.GetProperty("sessionId").GetString());
    }
}
