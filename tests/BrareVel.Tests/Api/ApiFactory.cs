using BrareVel.Infrastructure.Persistence;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;

namespace BrareVel.Tests.Api;

/// <summary>
/// The API as Program joins it, on a database file of its own and with AdsPower answered by
/// <see cref="FakeAdsPower"/>. A second factory on the same database path acts as the API after
/// a restart.
/// </summary>
public sealed class ApiFactory(string databasePath, string browserProvider = "adspower") : WebApplicationFactory<Program>
{
    public FakeAdsPower AdsPower { get; } = new();

    public static string NewDatabasePath() =>
        Path.Combine(Directory.CreateTempSubdirectory("brarevel-api-test-").FullName, "brarevel.db");

    /// <summary>
    /// Runs SQL against the API's database, as the agent does when it records rows.
    /// </summary>
    public void Execute(string sql, params (string Name, object Value)[] parameters)
    {
        using var connection = Services.GetRequiredService<BrareVelDatabase>().Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureAppConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:BrareVel"] = $"Data Source={databasePath}",
            ["BrowserProvider"] = browserProvider
        }));
        builder.ConfigureTestServices(services =>
            services.ConfigureAll<HttpClientFactoryOptions>(options =>
                options.HttpMessageHandlerBuilderActions.Add(handlers => handlers.PrimaryHandler = AdsPower)));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        SqliteConnection.ClearAllPools();
    }
}
