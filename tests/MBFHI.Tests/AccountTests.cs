/*
 * Drives sign-in over HTTP against the test app with redirects turned off, so each reply's target
 * can be checked. The theory checks, for each level, the landing page, one allowed page and one
 * denied page. The fact checks blank and wrong passwords, then sign-in and logout.
 */
using System.Net;

namespace MBFHI.Tests;

public class AccountTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;

    public AccountTests(AppFactory app) => _app = app;

    [Theory]
    [InlineData(1, "/Admin/Dashboard", "/Admin/ViewUsers", null)]
    [InlineData(2, "/Assessment/Index", "/Assessment/ViewUsers", "/Admin/ViewUsers")]
    [InlineData(3, "/Response/Index", "/Response/Index", "/Assessment/Index")]
    public async Task SignIn_LandsByLevel_AndPoliciesHold(int level, string landing, string allowed, string? denied)
    {
        // With auto-redirect off, the login reply's Location header is visible, and a denied page
        // shows as a 302 instead of the login page's 200.
        var client = _app.CreateClient(new() { AllowAutoRedirect = false });
        var user = await _app.NewUser(level);

        var response = await AppFactory.Post(client, "/Account/Login", new() { ["username"] = user.Username, ["password"] = "secret1" });

        Assert.Equal(landing, response.Headers.Location?.OriginalString);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(allowed)).StatusCode);
        // Level 1 passes every policy, so no denied page is given for it.
        if (denied != null)
            Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync(denied)).StatusCode);
    }

    [Fact]
    public async Task SignIn_RefusesEmptyFieldAndWrongPassword_AndLogoutEndsIt()
    {
        var client = _app.CreateClient(new() { AllowAutoRedirect = false });
        var user = await _app.NewUser(1);

        var empty = await AppFactory.Post(client, "/Account/Login", new() { ["username"] = user.Username, ["password"] = "" });
        Assert.Contains("Enter your username and password", await empty.Content.ReadAsStringAsync());
        var wrong = await AppFactory.Post(client, "/Account/Login", new() { ["username"] = user.Username, ["password"] = "nope" });
        Assert.Contains("Wrong username or password", await wrong.Content.ReadAsStringAsync());
        // The failed attempts set no cookie, so the dashboard still redirects.
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/Admin/Dashboard")).StatusCode);

        await AppFactory.Post(client, "/Account/Login", new() { ["username"] = user.Username, ["password"] = "secret1" });
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Admin/Dashboard")).StatusCode);
        await client.GetAsync("/Account/Logout");
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/Admin/Dashboard")).StatusCode);
        // A fresh client has no cookie, and the root route falls to the login view.
        Assert.Contains("Sign in", await _app.CreateClient().GetStringAsync("/"));
    }
}
