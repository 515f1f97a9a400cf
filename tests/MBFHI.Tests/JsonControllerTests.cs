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

        Assert.Equal(1, await LoginCode(username, "secret1"));
        Assert.Equal(2, await LoginCode(AppFactory.Unique("nobody"), "secret1"));
        Assert.Equal(2, await LoginCode(username, ""));
        Assert.Equal(3, await LoginCode(username, "wrong"));
        Assert.NotNull(await _app.Sql("SELECT last_login FROM mbfhi.users WHERE username = @u", ("@u", username)));
    }

    [Fact]
    public async Task AddressLists_ServeAllAndFilterByName()
    {
        var name = AppFactory.Unique("Prov");
        var provinceId = Convert.ToInt32(await _app.Sql("INSERT INTO mbfhi.province (name) VALUES (@n); SELECT LAST_INSERT_ID();", ("@n", name)));
        var muncityId = Convert.ToInt32(await _app.Sql("INSERT INTO mbfhi.muncity (name, province_id) VALUES (@n, @p); SELECT LAST_INSERT_ID();", ("@n", name + "Town"), ("@p", provinceId)));
        await _app.Sql("INSERT INTO mbfhi.barangay (name, muncity_id) VALUES (@n, @m)", ("@n", name + "Brgy"), ("@m", muncityId));

        var provinces = await _client.GetFromJsonAsync<List<Province>>("/Json/GetProvinces");
        var muncities = await _client.GetFromJsonAsync<List<Muncity>>("/Json/GetMuncities");
        var barangays = await _client.GetFromJsonAsync<List<Barangay>>("/Json/GetBarangays");
        Assert.Contains(provinces!, x => x.Id == provinceId && x.Name == name);
        Assert.Contains(muncities!, x => x.Id == muncityId && x.ProvinceId == provinceId);
        Assert.Contains(barangays!, x => x.Name == name + "Brgy" && x.MuncityId == muncityId);

        var address = _app.Get<IAddressRepository>();
        Assert.Equal(new[] { name }, (await address.GetProvincesAsync(name)).Select(x => x.Name));
        Assert.Single(await address.GetMuncityAsync(name + "Town"));
        Assert.Single(await address.GetBarangaysAsync(name + "Brgy"));
    }
}
