using Futures.Core.Services;

namespace Futures.Core.Data;

public sealed class QuoteDataSourceRegistry : IQuoteDataSourceRegistry {
    private readonly IConfigService _configService;

    public QuoteDataSourceRegistry(IConfigService configService) {
        _configService = configService;
    }

    public IReadOnlyList<IQuoteDataSource> GetAllSources() {
        // Configuration is loaded on every call, and a null QuoteSources list is treated as empty.
        var sources = (_configService.Load().QuoteSources ?? [])
            .Select(c => (IQuoteDataSource)new QuoteServerDataSource(c))
            .ToList();

        if (sources.Count == 0) {
            sources = [
                new QuoteServerDataSource(new QuoteSourceConfig { Id = "futures-local", Name = "本地期货行情", Host = "127.0.0.1", Port = 7751 }),
                new QuoteServerDataSource(new QuoteSourceConfig { Id = "options-local", Name = "本地期权行情", Host = "127.0.0.1", Port = 7752 }),
                new QuoteServerDataSource(new QuoteSourceConfig { Id = "overseas-local", Name = "本地外盘行情", Host = "127.0.0.1", Port = 7753 })
            ];
        }

        return sources;
    }

    public IReadOnlyList<IQuoteDataSource> GetEnabledSources() =>
        GetAllSources().Where(s => s.IsEnabled).OrderBy(s => s.Priority).ToList();
}
