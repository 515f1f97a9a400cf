using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using MBFHI.Models;
using MBFHI.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using MySqlConnector;

namespace MBFHI.Tests;

/// <summary>
/// The program in Development, against the local database that scripts/setup-db.sh loads.
/// Tests make their own rows under unique names.
/// </summary>
public class AppFactory : WebApplicationFactory<Program>
{
    public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    public T Get<T>() where T : notnull => Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    public Task<object?> Sql(string sql, params (string, object)[] args) => Run(Get<IOptions<ConnectionStrings>>().Value.Offline, sql, args);

    /// <summary>The same on the online copy's database.</summary>
    public Task<object?> OnlineSql(string sql, params (string, object)[] args) => Run(Get<IOptions<ConnectionStrings>>().Value.Online, sql, args);

    private static async Task<object?> Run(string connectionString, string sql, (string, object)[] args)
    {
        using var connection = new MySqlConnection(connectionString);
        await connection.OpenAsync();
        using var command = new MySqlCommand(sql, connection);
        foreach (var (name, value) in args)
            command.Parameters.AddWithValue(name, value);
        return await command.ExecuteScalarAsync();
    }

    public async Task<MBFHIUsers> NewUser(int level, string designation = "assessor")
    {
        var user = new MBFHIUsers
        {
            Username = Unique("user"), Password = "secret1", Fname = Unique("F"), Lname = "Tester", Designation = designation, Level = level
        };
        await Get<IUserService>().RegisterUserAsync(user);
        return await Get<MBFHI.Data.Interfaces.IMBFHIRepository>().GetUserAsync(user.Username);
    }

    /// <summary>A browser-like client (cookies, no redirects followed) signed in with a new account of this level.</summary>
    public async Task<HttpClient> SignedIn(int level, string designation = "assessor")
    {
        var client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var user = await NewUser(level, designation);
        await Post(client, "/Account/Login", new() { ["username"] = user.Username, ["password"] = "secret1" });
        return client;
    }

    /// <summary>Posts a form with the antiforgery token of the signed-in client.</summary>
    public static async Task<HttpResponseMessage> Post(HttpClient client, string url, Dictionary<string, string> fields)
    {
        var page = await client.GetStringAsync("/Account/Login");
        fields["__RequestVerificationToken"] = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        return await client.PostAsync(url, new FormUrlEncodedContent(fields));
    }

    /// <summary>Posts a form as <see cref="Post"/> does and reads the JSON reply.</summary>
    public static async Task<JsonElement> PostJson(HttpClient client, string url, Dictionary<string, string> fields) =>
        await (await Post(client, url, fields)).Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>A SignalR client on ChatHub that records the message it gets (sent with `arity` arguments).</summary>
    public async Task<List<string>> Listen(string method, int arity = 0)
    {
        var heard = new List<string>();
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(Server.BaseAddress, "/chatHub"), o => o.HttpMessageHandlerFactory = _ => Server.CreateHandler())
            .Build();
        connection.On(method, Enumerable.Repeat(typeof(object), arity).ToArray(), (_, _) =>
        {
            lock (heard) heard.Add(method);
            return Task.CompletedTask;
        }, null!);
        await connection.StartAsync();
        return heard;
    }

    public static async Task Heard(List<string> heard, string method)
    {
        for (var i = 0; i < 50 && !heard.Contains(method); i++)
            await Task.Delay(100);
        Assert.Contains(method, heard);
        lock (heard) heard.Clear();
    }
}
