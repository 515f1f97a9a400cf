/*
 * Exercises the admin screens for answer choices through a signed-in client: adding, refusing
 * duplicates, editing through the modal, deleting, paging, and the summary question list. Add and
 * delete reply with plain text, while the modal replies with JSON holding isValid and rendered
 * html, so each assertion reads the matching shape. Rows are named with AppFactory.Unique so that
 * other tests in the same database don't interfere.
 */
using MBFHI.Data.Interfaces;

namespace MBFHI.Tests;

public class ResponsesTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;

    public ResponsesTests(AppFactory app) => _app = app;

    [Fact]
    public async Task Admin_AddsRefusesDuplicateEditsAndDeletesResponses()
    {
        var admin = await _app.SignedIn(1, "admin");
        var text = AppFactory.Unique("Breastfed ");

        var added = await AppFactory.Post(admin, "/Admin/AddResponse", new() { ["response"] = text });
        Assert.Equal("success", await added.Content.ReadAsStringAsync());
        var again = await AppFactory.Post(admin, "/Admin/AddResponse", new() { ["response"] = text });
        Assert.Equal("Duplicate entry.", await again.Content.ReadAsStringAsync());

        // AddResponse does not return the new id, so the row is found by its unique text.
        var response = (await _app.Get<IMBFHIRepository>().GetResponsesAsync()).Single(x => x.Text == text);
        Assert.Contains($"value=\"{text}\"", await admin.GetStringAsync($"/Admin/ResponseModal/{response.Id}"));
        var edited = await AppFactory.PostJson(admin, "/Admin/ResponseModal", new() { ["Id"] = response.Id.ToString(), ["Text"] = text + " edited" });
        Assert.True(edited.GetProperty("isValid").GetBoolean());
        Assert.Contains("<table>", edited.GetProperty("html").GetString());
        Assert.Equal(text + " edited", (await _app.Get<IMBFHIRepository>().GetResponseAsync(response.Id)).Text);

        // An empty Text fails validation, and the modal comes back carrying the error message.
        var empty = await AppFactory.PostJson(admin, "/Admin/ResponseModal", new() { ["Id"] = response.Id.ToString(), ["Text"] = "" });
        Assert.False(empty.GetProperty("isValid").GetBoolean());
        Assert.Contains("The Text field is required.", empty.GetProperty("html").GetString());

        var deleted = await AppFactory.Post(admin, $"/Admin/DeleteResponse?id={response.Id}", new());
        Assert.Equal("success", await deleted.Content.ReadAsStringAsync());
        Assert.Null(await _app.Get<IMBFHIRepository>().GetResponseAsync(response.Id));
    }

    [Fact]
    public async Task ResponsesList_PagesByTwenty()
    {
        var admin = await _app.SignedIn(1, "admin");
        for (var i = 0; i < 21; i++)
            await _app.Sql("INSERT INTO mbfhi.responses (description) VALUES (@d)", ("@d", AppFactory.Unique("Page ")));
        // The page count is computed from the whole table, since other tests leave rows behind;
        // the 21 inserts guarantee at least two pages, so for example 45 rows give ceil(45 / 20.0)
        // = 3 pages.
        var pages = (int)Math.Ceiling((await _app.Get<IMBFHIRepository>().GetResponsesAsync()).Count / 20.0);

        var first = await admin.GetStringAsync("/Admin/ResponsesPartial");
        var last = await admin.GetStringAsync($"/Admin/ResponsesPartial?page={pages}");

        // Split yields one more piece than there are <tr> tags; subtracting two removes that extra
        // piece and one non-data row, leaving the 20 rows of a full page.
        Assert.Equal(20, first.Split("<tr>").Length - 2);
        Assert.Contains($"Page 1 of {pages}", first);
        // The last page's markup links back to the page before it.
        Assert.Contains($"data-page=\"{pages - 1}\"", last);
    }

    [Fact]
    public async Task SummaryQuestions_ListWhatTheDatabaseHolds()
    {
        var admin = await _app.SignedIn(1, "admin");
        var question = AppFactory.Unique("Is there a written policy? ");
        await _app.Sql("INSERT INTO mbfhi.summary_questions (step, `key`, question, hint) VALUES ('1', @k, @q, 'Ask the head nurse')", ("@q", question), ("@k", AppFactory.Unique("t.")));

        var page = await admin.GetStringAsync("/Admin/SummaryPartial");

        Assert.Contains(question, page);
        Assert.Contains("Ask the head nurse", page);
    }
}
