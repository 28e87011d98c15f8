/*
 * Exports warehouse-receipt rows from a test database to a DataStubServer on the loopback address,
 * then reads them back over the server's REST path. Each test points a ConfigService at the
 * server's port with an API key. The server is built with "member-key", and requests under
 * "other-key" come back 401. That key drives the failure path of both the direct export and
 * ContractParamSyncService.
 */
using System.Net;
using System.Text.Json.Nodes;
using Futures.Core.Data;
using Futures.Core.Models;
using Futures.Core.Services;
using Futures.Stubs.DataServer;

namespace Futures.Core.Tests;

/// <summary>The data export (DataSyncService) against the data-server stand-in, read back from it.</summary>
public class DataSyncTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, which is read back through _server.Port. xUnit
    /// builds a new class instance for each test, so each test also gets a new server.
    /// </summary>
    private readonly DataStubServer _server = new("member-key", null, IPAddress.Loopback, 0);

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// A fresh temp directory per call keeps each ConfigService's saved file apart from the others.
    /// </summary>
    private ConfigService Settings(string apiKey)
    {
        var config = new ConfigService(Directory.CreateTempSubdirectory("cfg_").FullName);
        config.Save(new AppConfig { DataServerUrl = $"http://127.0.0.1:{_server.Port}", DataServerApiKey = apiKey });
        return config;
    }

    private static WarehouseReceiptRecord Receipt(int daysAgo, long vol) => new()
    {
        TradeDate = DateTime.Today.AddDays(-daysAgo), Symbol = "CU", Warehouse = "上海仓库", WhId = "W1", PreVol = 10, Vol = vol, VolChg = vol - 10,
    };

    [Fact]
    public async Task ExportAll_SendsTheRecentRowsAndAReExportMergesThem()
    {
        var db = await TestDb.CreateAsync();
        var receipts = new WarehouseReceiptPersistenceService(db);
        await receipts.SaveEntriesAsync([Receipt(2, 12), Receipt(30, 40)]);
        var sync = new DataSyncService(Settings("member-key"), db);

        // The 7-day window takes the 2-day-old receipt and leaves out the 30-day-old one, hence
        // Rows == 1.
        var first = await sync.SyncAllAsync(7);
        // This row has the same date, symbol and warehouse as before, now with vol 15. The single
        // row read back below shows that the second export replaced the first rather than adding
        // to it.
        await receipts.SaveEntriesAsync([Receipt(2, 15)]);
        await sync.SyncAllAsync(7);

        Assert.Contains(first, r => r.Success && r.Rows == 1 && r.Message.StartsWith("期货仓单"));
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("apikey", "member-key");
        var rows = JsonNode.Parse(await http.GetStringAsync($"http://127.0.0.1:{_server.Port}/rest/v1/fut_wsr"))!.AsArray();
        var row = Assert.Single(rows)!;
        Assert.Equal((DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd"), 15L), (row["trade_date"]!.GetValue<string>(), row["vol"]!.GetValue<long>()));
    }

    [Fact]
    public async Task Export_WithAWrongKey_ReportsFailure()
    {
        var db = await TestDb.CreateAsync();
        await new WarehouseReceiptPersistenceService(db).SaveEntriesAsync([Receipt(1, 12)]);
        await new ContractParamService(db, new ProductParamService(db)).SaveAsync(new ContractParam { ContractId = "SHFE.cu2609", ProductId = "cu" });

        var result = await new DataSyncService(Settings("other-key"), db).SyncWarehouseAsync(
            DateOnly.FromDateTime(DateTime.Today.AddDays(-7)), DateOnly.FromDateTime(DateTime.Today));

        Assert.False(result.Success);
        Assert.Contains("401", result.Message);
        // The product-parameter page's contract sync goes through the same export: a failure must not read as done.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new ContractParamSyncService(new DataSyncService(Settings("other-key"), db)).SyncFromTushareAsync(DateOnly.FromDateTime(DateTime.Today)));
    }
}
