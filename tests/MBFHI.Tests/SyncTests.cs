/*
 * Tests the sync between this local program and a second, online instance. It covers uploading a
 * session with its answers and summary, pulling users and responses down, and the messages shown
 * when the online URL can't be reached. OnlineCopy is the shared fixture: it reads the online URL
 * from the mode row and starts the built program there as a separate process unless something
 * already answers. It also owns the AppFactory the tests use. Results are checked in both
 * databases, locally through Sql and remotely through OnlineSql, against the toast text each
 * endpoint returns as JSON.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using MBFHI.Data.Interfaces;

namespace MBFHI.Tests;

/// <summary>
/// The online copy: this program in Production on the URL of the mode row, against the second
/// database. Started here unless it already answers.
/// </summary>
public class OnlineCopy : IAsyncLifetime
{
    public AppFactory App { get; } = new();
    public string Url { get; private set; } = "";
    private Process? _process;

    /// <summary>
    /// Any success status counts as up; a refused connection throws HttpRequestException, which is
    /// reported as down.
    /// </summary>
    private async Task<bool> Answers()
    {
        try { return (await new HttpClient().GetAsync(Url + "/Json/GetFacilities")).IsSuccessStatusCode; }
        catch (HttpRequestException) { return false; }
    }

    public async Task InitializeAsync()
    {
        Url = (await App.Get<IMBFHIRepository>().GetOnlineUrl()).Url;
        if (await Answers())
            return;
        // Runs MBFHI.dll from the test output folder in Production on the stored URL, with logging
        // reduced to warnings.
        _process = Process.Start(new ProcessStartInfo("dotnet", $"MBFHI.dll --urls {Url} --environment Production --Logging:LogLevel:Default=Warning")
        {
            WorkingDirectory = AppContext.BaseDirectory
        });
        // Polls every 200 ms for at most 150 tries, about 30 seconds; if the process never
        // answers, setup still returns and the tests fail on their own calls.
        for (var i = 0; i < 150 && !await Answers(); i++)
            await Task.Delay(200);
    }

    public Task DisposeAsync()
    {
        // Kill(true) also ends child processes; _process is null when an instance was already
        // answering, and that instance is left running.
        _process?.Kill(true);
        App.Dispose();
        return Task.CompletedTask;
    }
}

public class SyncTests : IClassFixture<OnlineCopy>
{
    private readonly OnlineCopy _online;
    private readonly AppFactory _app;
    private readonly HttpClient _client;

    public SyncTests(OnlineCopy online)
    {
        _online = online;
        _app = online.App;
        _client = _app.CreateClient();
    }

    private async Task<string> Toast(HttpResponseMessage response) =>
        (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("toast").GetString()!;

    [Fact]
    public async Task Upload_SendsSessionAnswersAndSummaries_AndFlagsThemUploaded()
    {
        var (code, _) = await AssessmentScreensTests.NewSession(_app);
        var head = await _app.SignedIn(2, "head assessor");
        await AppFactory.Post(head, "/Summary/SubmitSummary", new()
        {
            ["SessionCode"] = code, ["Step"] = "1", ["SummaryAnswer"] = "true",
            ["Achievements"] = "achieved", ["ImprovementsRequired"] = "required", ["ImprovementsRecommended"] = "recommended"
        });

        // Upload is posted with no body, and the session code travels in the query string.
        Assert.Equal("Uploaded successful.", await Toast(await _client.PostAsync($"/Json/Upload?code={code}", null)));

        // Shorthand that binds @c to the session code for each online query.
        var online = (string sql) => _app.OnlineSql(sql, ("@c", code));
        var created = await _app.Sql("SELECT created_at FROM mbfhi.assessment_session WHERE session_id = @c", ("@c", code));
        // created_at must arrive unchanged, compared with the value read from the local row.
        Assert.Equal(created, await online("SELECT created_at FROM mbfhi.assessment_session WHERE session_id = @c"));
        Assert.Equal(3L, await online("SELECT COUNT(*) FROM mbfhi.general_form WHERE session_code = @c"));
        Assert.Equal("yes", await online("SELECT response FROM mbfhi.general_form WHERE session_code = @c AND `key` = '1.1'"));
        Assert.Equal("a,b", await online("SELECT response_keypoint FROM mbfhi.general_form WHERE session_code = @c AND `key` = '1.2'"));
        Assert.Equal("achieved|required|recommended", await online("SELECT CONCAT_WS('|', achievements, improvements_rqd, improvements_reco) FROM mbfhi.summary WHERE session_code = @c"));
        // Each MIN(uploaded) is 1 only if every row of that table for the session is flagged, so
        // the sum is 3 only when the session, all answers and the summary were all marked
        // uploaded.
        Assert.Equal(3L, Convert.ToInt64(await _app.Sql(
            "SELECT (SELECT MIN(uploaded) FROM mbfhi.assessment_session WHERE session_id = @c) + (SELECT MIN(uploaded) FROM mbfhi.general_form WHERE session_code = @c) + (SELECT MIN(uploaded) FROM mbfhi.summary WHERE session_code = @c)",
            ("@c", code))));
    }

    [Fact]
    public async Task UsersAndResponses_ArriveFromOnline_WithDuplicatesOnSecondTry()
    {
        var username = AppFactory.Unique("online");
        var text = AppFactory.Unique("Online response ");
        // Ids are drawn at random above 100000 and given explicitly, so that repeated runs insert
        // distinct rows.
        await _app.OnlineSql("INSERT INTO mbfhi.users (id, level, username, password, fname, lname, designation) VALUES (@i, 3, @u, 'x', 'On', 'Line', 'assessor')",
            ("@i", Random.Shared.Next(100000, int.MaxValue)), ("@u", username));
        await _app.OnlineSql("INSERT INTO mbfhi.responses VALUES (@i, @t)", ("@i", Random.Shared.Next(100000, int.MaxValue)), ("@t", text));
        // Totals are read after the inserts, because each pull reports what it saved against the
        // full online count.
        var users = (long)(await _app.OnlineSql("SELECT COUNT(*) FROM mbfhi.users"))!;
        var responses = (long)(await _app.OnlineSql("SELECT COUNT(*) FROM mbfhi.responses"))!;

        // The first pull must save at least one row; the second saves none and counts every online
        // row as a duplicate.
        Assert.Matches($"^[1-9][0-9]*/{users} Users Saved", await Toast(await _client.GetAsync("/Json/GetUsersFromOnline")));
        Assert.Equal($"0/{users} Users Saved. {users} duplicates.", await Toast(await _client.GetAsync("/Json/GetUsersFromOnline")));
        Assert.NotNull(await _app.Get<IMBFHIRepository>().GetUserAsync(username));

        Assert.Matches($"^[1-9][0-9]*/{responses} Responses saved", await Toast(await _client.GetAsync("/Json/GetResponsesFromOnline")));
        Assert.Equal($"0/{responses} Responses saved. {responses} duplicates.", await Toast(await _client.GetAsync("/Json/GetResponsesFromOnline")));
        Assert.Contains(await _app.Get<IMBFHIRepository>().GetResponsesAsync(), x => x.Text == text);
    }

    [Fact]
    public async Task WithOnlineCopyUnreachable_UploadAndPullsSayTheConnectionFailed()
    {
        var (code, _) = await AssessmentScreensTests.NewSession(_app);
        // Binding to port 0 lets the OS pick a free port; stopping the listener leaves a port with
        // nothing listening, so connections to it are refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closed = new UriBuilder(_online.Url) { Port = ((IPEndPoint)listener.LocalEndpoint).Port }.Uri.ToString().TrimEnd('/');
        listener.Stop();
        // This changes the shared mode row, so the finally block puts the real URL back for the
        // other tests in the fixture.
        await _app.Sql("UPDATE mbfhi.mode SET url = @u WHERE network_type = 'online'", ("@u", closed));
        try
        {
            Assert.Equal("Connection failed. Check/Update Online URL", await Toast(await _client.PostAsync($"/Json/Upload?code={code}", null)));
            Assert.StartsWith("Connection to Online URL failed.", await Toast(await _client.GetAsync("/Json/GetUsersFromOnline")));
            Assert.StartsWith("Connection to Online URL failed.", await Toast(await _client.GetAsync("/Json/GetResponsesFromOnline")));
            // A failed upload flags nothing; MySQL's SUM comes back as a decimal, hence the
            // Convert.
            Assert.Equal(0L, Convert.ToInt64(await _app.Sql("SELECT SUM(uploaded) FROM mbfhi.general_form WHERE session_code = @c", ("@c", code))));
        }
        finally
        {
            await _app.Sql("UPDATE mbfhi.mode SET url = @u WHERE network_type = 'online'", ("@u", _online.Url));
        }
    }
}
