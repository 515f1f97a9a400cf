using MBFHI.Models;
using Microsoft.AspNetCore.Mvc.Testing;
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

    public async Task<object?> Sql(string sql, params (string, object)[] args)
    {
        using var connection = new MySqlConnection(Get<IOptions<ConnectionStrings>>().Value.Offline);
        await connection.OpenAsync();
        using var command = new MySqlCommand(sql, connection);
        foreach (var (name, value) in args)
            command.Parameters.AddWithValue(name, value);
        return await command.ExecuteScalarAsync();
    }
}
