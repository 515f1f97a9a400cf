/*
 * Walks the user-management screens end to end through signed-in clients. It covers the admin's
 * register, search, edit, password change and delete, the validation errors on those forms, and
 * the head assessor's narrower view under /Assessment. Form posts answer with JSON holding
 * isValid, html and sometimes toast. Effects are confirmed through IMBFHIRepository and through
 * credential checks in IUserService. A single refreshUsersList listener is opened once and awaited
 * after each change, so every change must raise its own broadcast.
 */
using MBFHI.Data.Interfaces;
using MBFHI.Services;

namespace MBFHI.Tests;

public class UserScreensTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;

    public UserScreensTests(AppFactory app) => _app = app;

    /// <summary>
    /// Builds a complete registration form with matching passwords; tests blank or override single
    /// fields to trigger one rule at a time.
    /// </summary>
    private static Dictionary<string, string> Account(string username, string first, string designation) => new()
    {
        ["Username"] = username, ["Password"] = "pw12345", ["ConfirmPassword"] = "pw12345",
        ["Fname"] = first, ["Lname"] = "Screen", ["Designation"] = designation
    };

    [Fact]
    public async Task Admin_RegistersFindsEditsChangesPasswordAndDeletes_AndListsRefresh()
    {
        var admin = await _app.SignedIn(1, "admin");
        var repository = _app.Get<IMBFHIRepository>();
        var heard = await _app.Listen("refreshUsersList");
        var first = AppFactory.Unique("Ann");
        var username = AppFactory.Unique("ann");

        var registered = await AppFactory.PostJson(admin, "/Admin/Register", Account(username, first, "assessor"));
        Assert.True(registered.GetProperty("isValid").GetBoolean());
        await AppFactory.Heard(heard, "refreshUsersList");
        var user = await repository.GetUserAsync(username);
        // The designation "assessor" is stored as level 3.
        Assert.Equal(3, user.Level);
        // UsernameExists is called on the concrete repository class, so the interface instance is
        // cast to it.
        Assert.True(await ((MBFHI.Data.Repositories.MBFHIRepository)repository).UsernameExists(username));
        Assert.Contains(username, await admin.GetStringAsync($"/Admin/ViewUsersPartial?name={first}"));

        // Changing the username to one that another user already holds must be refused and must
        // leave the stored name as it was.
        var taken = Account((await _app.NewUser(2)).Username, first, "assessor");
        taken["Id"] = user.Id.ToString();
        var refused = await AppFactory.PostJson(admin, "/Admin/UpdateUser", taken);
        Assert.False(refused.GetProperty("isValid").GetBoolean());
        Assert.Contains("Username already exist", refused.GetProperty("html").GetString());
        Assert.Equal(username, (await repository.GetUserAsync(user.Id)).Username);

        var edit = Account(username, first, "assessor");
        edit["Id"] = user.Id.ToString();
        edit["Lname"] = "Edited";
        // Blank passwords on update keep the old one, which the login with pw12345 below confirms.
        edit["Password"] = edit["ConfirmPassword"] = "";
        var edited = await AppFactory.PostJson(admin, "/Admin/UpdateUser", edit);
        Assert.StartsWith("success", edited.GetProperty("toast").GetString());
        await AppFactory.Heard(heard, "refreshUsersList");
        Assert.Equal("Edited", (await repository.GetUserAsync(user.Id)).Lname);
        Assert.True((await _app.Get<IUserService>().ValidateUserCredentialsAsync(username, "pw12345")).successful);

        await AppFactory.PostJson(admin, "/Admin/ChangePassword", new() { ["Id"] = user.Id.ToString(), ["Password"] = "newpw1", ["ConfirmPassword"] = "newpw1" });
        await AppFactory.Heard(heard, "refreshUsersList");
        Assert.True((await _app.Get<IUserService>().ValidateUserCredentialsAsync(username, "newpw1")).successful);

        // The delete confirmation page carries the user's id in a form field.
        Assert.Contains($"value=\"{user.Id}\"", await admin.GetStringAsync($"/Admin/Delete/{user.Id}?name=x"));
        await AppFactory.PostJson(admin, "/Admin/Delete", new() { ["userId"] = user.Id.ToString() });
        await AppFactory.Heard(heard, "refreshUsersList");
        Assert.Null(await repository.GetUserAsync(username));
    }

    [Fact]
    public async Task Forms_WithEmptyRequiredFields_ComeBackWithErrors()
    {
        var admin = await _app.SignedIn(1, "admin");

        var register = await AppFactory.PostJson(admin, "/Admin/Register", Account("", "", ""));
        Assert.False(register.GetProperty("isValid").GetBoolean());
        var html = register.GetProperty("html").GetString();
        Assert.Contains("The Username field is required.", html);
        Assert.Contains("The Designation field is required.", html);

        var mismatch = Account(AppFactory.Unique("u"), "X", "assessor");
        mismatch["ConfirmPassword"] = "other";
        Assert.Contains("Passwords do not match", (await AppFactory.PostJson(admin, "/Admin/Register", mismatch)).GetProperty("html").GetString());

        // Id 1 is posted with blank fields, and only the validation reply is checked for
        // UpdateUser and ChangePassword.
        var update = await AppFactory.PostJson(admin, "/Admin/UpdateUser", new() { ["Id"] = "1", ["Username"] = "" });
        Assert.Contains("The Username field is required.", update.GetProperty("html").GetString());
        Assert.False((await AppFactory.PostJson(admin, "/Admin/ChangePassword", new() { ["Id"] = "1", ["Password"] = "" })).GetProperty("isValid").GetBoolean());
    }

    [Fact]
    public async Task HeadAssessor_SeesOnlyAssessors_AndRegistersWithLevelFromDesignation()
    {
        var head = await _app.SignedIn(2, "head assessor");
        var first = AppFactory.Unique("Bea");
        var assessor = AppFactory.Unique("bea");
        var other = AppFactory.Unique("bob");

        // Both registrations go through /Assessment, and the stored level follows the designation:
        // "head assessor" gives level 2.
        await AppFactory.PostJson(head, "/Assessment/Register", Account(assessor, first, "assessor"));
        await AppFactory.PostJson(head, "/Assessment/Register", Account(other, first, "head assessor"));

        var list = await head.GetStringAsync($"/Assessment/ViewUsersPartial?name={first}");
        Assert.Contains(assessor, list);
        // The head assessor's list shows only assessors, so the other account with the same first
        // name does not appear.
        Assert.DoesNotContain(other, list);
        Assert.Equal(2, (await _app.Get<IMBFHIRepository>().GetUserAsync(other)).Level);

        var id = (await _app.Get<IMBFHIRepository>().GetUserAsync(assessor)).Id.ToString();
        await AppFactory.PostJson(head, "/Assessment/ChangePassword", new() { ["Id"] = id, ["Password"] = "newpw1", ["ConfirmPassword"] = "newpw1" });
        Assert.True((await _app.Get<IUserService>().ValidateUserCredentialsAsync(assessor, "newpw1")).successful);
        await AppFactory.PostJson(head, "/Assessment/Delete", new() { ["userId"] = id });
        Assert.Null(await _app.Get<IMBFHIRepository>().GetUserAsync(assessor));
    }
}
