/*
 * Each test writes a prices file, starts a quote server on a loopback port the OS picks, and saves
 * a config whose only quote source points at it. It then takes the single source the registry
 * enables from that config and reads last prices and health through it, with no direct calls to
 * the server. Dispose stops the server after every test.
 */
using System.Net;
using Futures.Core.Data;
using Futures.Core.Services;
using Futures.Stubs.QuoteServer;

namespace Futures.Core.Tests;

/// <summary>QuoteServerDataSource, as the registry builds it from the settings, against the quote stand-in.</summary>
public class QuoteServerTests : IDisposable
{
    private readonly string _pricesFile = Path.Combine(Directory.CreateTempSubdirectory("quotes_").FullName, "prices.txt");
    private readonly QuoteStubServer _server;
    private readonly QuoteServerDataSource _source;

    public QuoteServerTests()
    {
        // cu2609 appears twice, so the test below expects the later line, 78150, and not 78120.
        File.WriteAllText(_pricesFile, "SHFE.cu2609 78120\nDCE.m2609 2890.5\nSHFE.cu2609 78150\n");
        _server = new QuoteStubServer(_pricesFile, IPAddress.Loopback, 0);
        var config = new ConfigService(Directory.CreateTempSubdirectory("cfg_").FullName);
        config.Save(new AppConfig { QuoteSources = [new QuoteSourceConfig { Id = "test", Host = "127.0.0.1", Port = _server.Port, TimeoutMs = 2000 }] });
        // Assert.Single fails unless the registry enables exactly this one source, and IsType
        // fails unless it is built as the server-backed kind.
        _source = Assert.IsType<QuoteServerDataSource>(Assert.Single(new QuoteDataSourceRegistry(config).GetEnabledSources()));
    }

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task LastPrice_IsTheLatestHeldAndNullForAnUnknownSymbol()
    {
        Assert.Equal(78150m, await _source.GetLastPriceAsync("SHFE.cu2609"));
        Assert.Equal(2890.5m, await _source.GetLastPriceAsync("DCE.m2609"));
        Assert.Null(await _source.GetLastPriceAsync("CZCE.SR609"));
    }

    [Fact]
    public async Task Health_IsTrueWhileServingAndFalseOnceStopped()
    {
        Assert.True(await _source.TestConnectionAsync());
        _server.Dispose();
        Assert.False(await _source.TestConnectionAsync());
        // Once the server is gone, a price lookup is expected to give null rather than throw.
        Assert.Null(await _source.GetLastPriceAsync("SHFE.cu2609"));
    }
}
