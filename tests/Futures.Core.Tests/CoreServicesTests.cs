/*
 * Checks the settings file, database start-up, warehouse receipt storage and the licence manager,
 * each on its own temporary folder or fresh test database so no test sees another's state. The
 * settings tests write through one ConfigService and read through a new one, so what is checked is
 * the file on disk and not anything held in memory.
 */
using Dapper;
using Futures.Core.Data;
using Futures.Core.Models;
using Futures.Core.Services;

namespace Futures.Core.Tests;

public class CoreServicesTests
{
    /// <summary>
    /// Each call gives a new, not yet created folder under the temp path, named by a GUID without
    /// dashes; ConfigService is handed it as its config folder.
    /// </summary>
    private static string TempDir() => Path.Combine(Path.GetTempPath(), "futures_" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void Settings_AreSavedEncryptedAndLoadedBack()
    {
        var dir = TempDir();
        new ConfigService(dir).Save(new AppConfig { PgHost = "db.local", PgPassword = "s3cret-pw" });

        // The password must not appear as plain text in app_config.json, yet a fresh instance must
        // still read it back unchanged.
        Assert.DoesNotContain("s3cret-pw", File.ReadAllText(Path.Combine(dir, "app_config.json")));
        var loaded = new ConfigService(dir).Load();
        Assert.Equal("db.local", loaded.PgHost);
        Assert.Equal("s3cret-pw", loaded.PgPassword);
    }

    [Fact]
    public void EnsureEncrypted_TurnsPlainSettingsFileIntoEncryptedOne()
    {
        var dir = TempDir();
        var path = Path.Combine(dir, "app_config.json");
        Directory.CreateDirectory(dir);
        // A plain JSON file, as it would look before encryption, holding only the database name.
        File.WriteAllText(path, "{\"PgDatabase\":\"plain_db\"}");

        new ConfigService(dir).EnsureEncrypted();

        Assert.DoesNotContain("plain_db", File.ReadAllText(path));
        Assert.Equal("plain_db", new ConfigService(dir).Load().PgDatabase);
    }

    [Fact]
    public async Task ReadyConnection_InitialisesFreshDatabase()
    {
        var db = await TestDb.CreateAsync();

        // Asking for a ready connection is what builds the schema on this empty database; the
        // three tables checked cover contracts, review reports and warehouse receipts.
        await using var conn = await db.CreateConnectionReadyAsync();
        var tables = (await conn.QueryAsync<string>(
            "SELECT table_name FROM information_schema.tables WHERE table_schema = 'public'")).ToList();
        Assert.Contains("futures", tables);
        Assert.Contains("review_report_strategy", tables);
        Assert.Contains("fut_wsr", tables);
    }

    [Fact]
    public async Task WarehouseReceipts_UpsertOnTheirKeyAndReadBack()
    {
        var svc = new WarehouseReceiptPersistenceService(await TestDb.CreateAsync());
        WarehouseReceiptRecord Entry(long vol) => new()
        {
            TradeDate = new DateTime(2024, 3, 5), Symbol = "CU", Warehouse = "上海仓库", WhId = "W1",
            PreVol = 10, Vol = vol, VolChg = vol - 10,
        };

        // Both saves share date, symbol, warehouse and id and differ only in volume, so the second
        // replaces the first and one row with volume 15 is left; the lookup by lower-case "cu"
        // still finds the row stored as "CU".
        await svc.SaveEntriesAsync([Entry(12)]);
        await svc.SaveEntriesAsync([Entry(15)]);

        var row = Assert.Single(await svc.GetHistoryAsync("cu", new DateTime(2024, 3, 1), new DateTime(2024, 3, 31)));
        Assert.Equal(15, row.Vol);
        Assert.Equal(new DateTime(2024, 3, 5), row.TradeDate);
    }

    [Fact]
    public void Licence_RefusesMadeUpCodeAndAnyTrialWithoutAVerifiedFile()
    {
        var dir = Directory.CreateDirectory(TempDir()).FullName;
        var licence = new LicenseManager(dir);
        Assert.False(licence.GetTrialInfo().Found); // no file

        var (ok, message, info) = licence.Activate("ABCD-1234-EFGH-5678");

        Assert.False(ok);
        Assert.NotEmpty(message);
        Assert.Null(info);
        Assert.False(licence.IsActivated());
        // A hand-written trial file is not a trial.
        File.WriteAllText(Path.Combine(dir, "trial.json"), $$"""{"period_start":"{{DateTime.UtcNow.AddDays(-1):O}}","period_end":"{{DateTime.UtcNow.AddDays(30):O}}","signature":"x"}""");
        // The file has the expected fields and a valid period but a one-character signature, so
        // GetTrialInfo rejects it, the remaining days fall to 0 and nothing makes the licence
        // usable.
        Assert.False(licence.GetTrialInfo().Found);
        Assert.Equal(0, licence.TrialRemainingDays());
        Assert.False(licence.IsUsable());
    }
}
