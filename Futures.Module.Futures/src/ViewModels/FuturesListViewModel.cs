/*
 * Loads futures contracts for one exchange, groups them into per-product cards and filters those
 * cards locally by term-structure regime and sector. The exchange selection and the expired toggle
 * go through LoadDataAsync, which fetches rows, builds the cards and caches them in _allCards. A
 * background pass then fills each card's term-structure fields and re-runs ApplyFilters. The term
 * and sector filters only call ApplyFilters on the cache and make no service calls. _loadVersion
 * is shared by the load paths, so results from a superseded load are dropped.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using Futures.Module.Shared.Helpers;
using Futures.Module.Shared.Models;

namespace Futures.Module.Futures.ViewModels;

/// <summary>
/// 统计检验条目 — 用于展示详细统计结论。
/// </summary>
public class StatTestItem
{
    /// <summary>检验项标签 (如 "均值")。</summary>
    public string Label { get; set; } = "";

    /// <summary>检验结论 (如 "t=2.31, p=0.021 ✅")。</summary>
    public string Summary { get; set; } = "";
}

/// <summary>期限结构筛选项。</summary>
public class TermStructureFilterItem
{
    /// <summary>期限结构类型 ID (如 "backwardation", "contango")。</summary>
    public string Id { get; set; } = "";

    /// <summary>显示名称。</summary>
    public string DisplayName { get; set; } = "";

    /// <summary>显示名称。</summary>
    public override string ToString() => DisplayName;
}

/// <summary>
/// 期货列表视图模型 — 填充 CTP 状态面板内容区域。
/// </summary>
public class FuturesListViewModel : BindableBase
{
    private readonly IFuturesDataService _dataService;
    private readonly ITermStructureService _termService;
    private readonly ISectorService _sectorService;

    private ExchangeItem? _selectedExchange;
    private TermStructureFilterItem? _selectedTermFilter;
    private SectorFilterItem? _selectedSectorFilter;
    private bool _showExpired;
    private string _statusText = "";
    private bool _isLoading;
    private bool _hasData;
    /// <summary>
    /// Load stamp. Each new load or exchange change increments it, and async continuations compare
    /// their captured value against it before publishing results.
    /// </summary>
    private int _loadVersion;

    public ExchangeItem? SelectedExchange
    {
        get => _selectedExchange;
        // The returned task is not awaited, so the setter returns at once while clearing and
        // loading continue asynchronously.
        set { if (SetProperty(ref _selectedExchange, value)) OnExchangeChangedAsync(); }
    }
    public TermStructureFilterItem? SelectedTermFilter
    {
        get => _selectedTermFilter;
        set { if (SetProperty(ref _selectedTermFilter, value)) ApplyFilters(); }
    }
    public SectorFilterItem? SelectedSectorFilter
    {
        get => _selectedSectorFilter;
        set { if (SetProperty(ref _selectedSectorFilter, value)) ApplyFilters(); }
    }
    public bool ShowExpired
    {
        get => _showExpired;
        // Reloads the current exchange with or without expired contracts; ApplyFilters alone
        // cannot do this because the cache only holds rows fetched under the previous flag.
        set { if (SetProperty(ref _showExpired, value)) LoadDataAsync(); }
    }
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    public bool HasData { get => _hasData; set => SetProperty(ref _hasData, value); }

    public DelegateCommand RefreshCommand { get; }
    public ObservableCollection<ExchangeItem> Exchanges { get; } = [];
    public ObservableCollection<TermStructureFilterItem> TermStructureFilters { get; } = [];
    public ObservableCollection<SectorFilterItem> SectorFilters { get; } = [];
    public ObservableCollection<ProductCardDisplay> ProductCards { get; } = [];

    /// <summary>全部产品卡片缓存 (避免重复 API 调用做本地筛选)。</summary>
    private List<ProductCardDisplay> _allCards = [];

    /// <summary>板块映射: productId → 板块名 (如 "al" → "黑色金属")。</summary>
    private readonly Dictionary<string, string> _sectorNameLookup = new(StringComparer.OrdinalIgnoreCase);

    public FuturesListViewModel(IFuturesDataService dataService, ITermStructureService termService, ISectorService sectorService)
    {
        _dataService = dataService;
        _termService = termService;
        _sectorService = sectorService;

        RefreshCommand = new DelegateCommand(async () => await LoadDataAsync());

        // 默认筛选项
        TermStructureFilters.Add(new TermStructureFilterItem { Id = "", DisplayName = "全部结构" });
        TermStructureFilters.Add(new TermStructureFilterItem { Id = "Backwardation", DisplayName = "Backwardation (贴水)" });
        TermStructureFilters.Add(new TermStructureFilterItem { Id = "Contango", DisplayName = "Contango (升水)" });
        // Setting the default filter here already runs ApplyFilters on the empty cache, so
        // StatusText starts as the no-match message until an exchange is chosen.
        SelectedTermFilter = TermStructureFilters[0];

        // Both loads start without being awaited; each fills its collections inside a dispatcher
        // call once its service call returns.
        LoadExchangesAsync();
        LoadSectorFiltersAsync();
    }

    private static readonly ILogger _logger = LogManager.CreateLogger("FuturesListVM");

    private async Task LoadSectorFiltersAsync()
    {
        try
        {
            var filters = await SectorFilterHelper.LoadAsync(_sectorService, "Futures");
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                SectorFilters.Clear();
                _sectorNameLookup.Clear();
                // A code listed under several sectors keeps the name of the last filter that lists
                // it, because later assignments overwrite earlier ones.
                foreach (var f in filters)
                {
                    SectorFilters.Add(f);
                    foreach (var c in f.BaseCodes)
                        _sectorNameLookup[c] = f.Name;
                }
                // Selecting the first filter also runs ApplyFilters through the
                // SelectedSectorFilter setter.
                SelectedSectorFilter = SectorFilters.FirstOrDefault();
            });
        }
        catch (Exception ex) { _logger.LogError(ex, "LoadSectorFilters error: " + ex.Message); }
    }

    private async Task LoadExchangesAsync()
    {
        try
        {
            var exchanges = await _dataService.GetExchangesAsync();
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Exchanges.Clear();
                // The empty-ID "all exchanges" entry is a placeholder; selecting it takes the
                // prompt branch in OnExchangeChangedAsync instead of loading data.
                Exchanges.Add(new ExchangeItem { ExchangeId = "", DisplayName = "全部交易所" });
                foreach (var ex in exchanges)
                    Exchanges.Add(new ExchangeItem { ExchangeId = ex.ExchangeId, DisplayName = ex.DisplayName });
                // 不自动选择第一个交易所
            });
        }
        catch (Exception ex) { _logger.LogError(ex, "LoadExchanges error: " + ex.Message); }
    }

    private async Task OnExchangeChangedAsync()
    {
        ProductCards.Clear();
        HasData = false;
        // Bumping the stamp here makes any in-flight load discard its result, even when the new
        // selection is the placeholder and nothing new is loaded.
        _loadVersion++;
        if (_selectedExchange == null || string.IsNullOrEmpty(_selectedExchange.ExchangeId))
        {
            StatusText = "请选择交易所查看期货商品";
            return;
        }
        await LoadDataAsync();
    }

    /// <summary>客户端筛选: 在 _allCards 上按期限结构和板块过滤 (无 API 调用)。</summary>
    private void ApplyFilters()
    {
        var termFilter = _selectedTermFilter?.Id;
        var sectorCodes = _selectedSectorFilter?.BaseCodes;

        var filtered = _allCards.AsEnumerable();

        if (!string.IsNullOrEmpty(termFilter))
        {
            // Ordinal substring match, so "Backwardation" matches any regime string containing it;
            // before term analysis fills the regime, a non-empty term filter can hide every card.
            filtered = filtered.Where(c =>
                c.TermStructureRegime.Contains(termFilter));
        }

        if (sectorCodes != null && sectorCodes.Count > 0)
        {
            filtered = filtered.Where(c =>
                sectorCodes.Contains(c.ProductId));
        }

        ProductCards.Clear();
        foreach (var card in filtered)
            ProductCards.Add(card);

        HasData = ProductCards.Count > 0;
        // Example: 40 cached cards, 12 passing the filters gives "共 40 个品种, 筛选后 12 个".
        StatusText = HasData ? $"共 {_allCards.Count} 个品种, 筛选后 {ProductCards.Count} 个"
                             : "无匹配筛选条件的品种";
    }

    private async Task LoadDataAsync()
    {
        if (_selectedExchange == null || string.IsNullOrEmpty(_selectedExchange.ExchangeId))
        {
            StatusText = "请选择交易所";
            return;
        }

        var exchangeId = _selectedExchange.ExchangeId;
        // Example: a load stamped 5 is in flight, the user switches exchange (stamp 6), then that
        // switch starts its own load (stamp 7); when load 5 returns, the check after the fetch
        // drops it.
        var version = ++_loadVersion;
        IsLoading = true;
        HasData = false;
        StatusText = "加载中...";

        try
        {
            List<FuturesListRow> rows;
            try
            {
                rows = await _dataService.GetFuturesListAsync(exchangeId, null, _showExpired);
                if (version != _loadVersion) return;

                // One card per ProductId. It takes the product name from the first row and the
                // sector from the case-insensitive lookup, with an empty string when the product
                // is unknown. Contracts are ordered nearest expiry first, and the cards are
                // ordered by ProductId.
                var groups = rows.GroupBy(r => r.ProductId)
                    .Select(g =>
                    {
                        var h = new ProductCardDisplay
                        {
                            ProductId = g.Key,
                            ProductName = g.First().ProductName,
                            ExchangeId = exchangeId,
                        };
                        h.Sector = _sectorNameLookup.TryGetValue(g.Key, out var s) ? s : "";
                        h.Contracts = g.OrderBy(c => c.DaysToExpiry).ToList();
                        h.BuildChart();
                        return h;
                    })
                    .OrderBy(c => c.ProductId)
                    .ToList();

                // Dispatch to UI thread — only for property setting
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The cache is replaced and filters re-applied before term analysis starts;
                    // the status set next overwrites the filter summary that ApplyFilters just
                    // wrote.
                    _allCards = groups;
                    ApplyFilters();
                    StatusText = $"共 {groups.Count} 个品种, {rows.Count} 个合约，正在分析期限结构…";
                });

                // Fire-and-forget: background termstructure analysis
                _ = LoadTermStructureAsync(groups);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "LoadData error: " + ex.Message);
                // The status is set directly here, not through the dispatcher.
                StatusText = "加载失败: " + ex.Message;
            }
        }
        finally { IsLoading = false; }
    }

    private async Task LoadTermStructureAsync(List<ProductCardDisplay> cards)
    {
        // Read when the analysis starts, which is right after the cards were published, so it
        // matches the load that produced these cards unless a newer load began meanwhile.
        var version = _loadVersion;
        foreach (var card in cards)
        {
            try
            {
                var tsCode = card.ProductId.ToLowerInvariant();
                // Products are analysed one at a time by their lower-cased ID. A failure for one
                // product is logged and skipped, and a null or empty-regime result leaves that
                // card's term fields unchanged.
                var result = await _termService.AnalyzeAsync(tsCode);
                if (result != null && !string.IsNullOrEmpty(result.Regime))
                {
                    card.TermStructureRegime = result.Regime;
                    card.TermStructureSpreadPercent = result.SpreadPercent;
                    card.TermStructureNote = result.Note;
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "TermStructure error for " + card.ProductId + ": " + ex.Message); }
        }
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // If a newer load or exchange change happened during the analysis, the enriched cards
            // are not published and the newer state stays.
            if (version != _loadVersion) return;
            // The cards were updated in place, so re-applying filters lets a term filter chosen
            // earlier now match the regimes just filled in.
            _allCards = cards;  // 更新缓存 (已包含期限结构纸据)
            ApplyFilters();
            StatusText = $"{_allCards.Count} 个品种, 期限结构分析完成";
        });
    }

}
