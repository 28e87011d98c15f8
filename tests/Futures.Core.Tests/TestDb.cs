using Futures.Core.Data;
using Futures.Core.Services;
using Npgsql;

namespace Futures.Core.Tests;

/// <summary>
/// A fresh database with a unique name on the FUTURES_TEST_PG server, reached through the program's
/// own DbConnectionFactory (settings in a temp config dir, core schema created on first use).
/// </summary>
public static class TestDb
{
    public static string ServerConnectionString =>
        Environment.GetEnvironmentVariable("FUTURES_TEST_PG") ?? "Host=127.0.0.1;Port=54329;Username=postgres";

    public static async Task<IDbConnectionFactory> CreateAsync()
    {
        var server = new NpgsqlConnectionStringBuilder(ServerConnectionString);
        var name = "futures_test_" + Guid.NewGuid().ToString("N");
        await using (var conn = new NpgsqlConnection(server.ConnectionString))
        {
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand($"CREATE DATABASE {name}", conn);
            await cmd.ExecuteNonQueryAsync();
        }
        var config = new ConfigService(Path.Combine(Path.GetTempPath(), name));
        config.Save(new AppConfig
        {
            PgHost = server.Host!, PgPort = server.Port, PgDatabase = name,
            PgUser = server.Username!, PgPassword = server.Password ?? "",
        });
        var factory = new DbConnectionFactory(config, new DatabaseInitializerService(), new EmbeddedPostgresLauncher(config));
        await (await factory.CreateConnectionReadyAsync()).DisposeAsync();
        return factory;
    }
}
