/*
 * Drives an options-chain screen. Once an exchange, an optional sector filter and an underlying
 * contract are chosen, it fetches that underlying's option rows, pairs calls and puts by strike,
 * and plots an implied-volatility smile plus intraday charts for the underlying and its
 * at-the-money option. Selection setters start the loads in a cascade: the exchange fills the
 * underlying list, the underlying builds the expiry months, and the expiry month, option type or
 * expired flag refetch rows through LoadDataAsync. LoadDataAsync then runs ApplyFilter and the
 * chart load. _loadVersion and the selected underlying let late results be dropped, and two
 * dispatcher timers keep the price and charts fresh.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using Futures.Core.Data;
using Futures.Core.Models;
using Futures.Module.Shared.Helpers;
using Futures.Module.Shared.Models;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;
using SkiaSharp;

namespace Futures.Module.Options.ViewModels;

public class OptionsListViewModel : BindableBase, IDisposable
{
    private static readonly ILogger _logger = Core.Logging.LogManager.CreateLogger("OptionsListVM");
    private readonly IFuturesDataService _dataService;
    private readonly ISectorService _sectorService;

    private ExchangeItem? _selectedExchange;
    private string _selectedUnderlying = "";
    private SectorFilterItem? _selectedSectorFilter;
    private string _atmOptionSymbol = "";
    private ExpiryMonthItem? _selectedExpiryMonth;
    private OptionTypeFilterItem? _selectedOptionType;
    private string _searchText = "";
    private string _statusText = "";
    private bool _isLoading;
    private bool _hasData;
    /// <summary>
    /// Rows from the most recent fetch. ApplyFilter rebuilds the visible chain from this list, so a
    /// change to the search text filters in memory without another service call.
    /// </summary>
    private List<OptionsListRow> _allRows = new();

    // 微笑曲线
    private ISeries[]? _smileChartSeries;
    private Axis[]? _smileXAxes;
    private Axis[]? _smileYAxes;

    // 标的当日走势
    private ISeries[]? _underlyingChartSeries;
    private Axis[]? _underlyingXAxes;
    private Axis[]? _underlyingYAxes;
    private ISeries[]? _underlyingVolumeSeries;
    private Axis[]? _underlyingVolumeYAxes;

    // 选中期权当日走势
    private ISeries[]? _optionChartSeries;
    private Axis[]? _optionXAxes;
    private Axis[]? _optionYAxes;
    private ISeries[]? _optionVolumeSeries;
    private Axis[]? _optionVolumeYAxes;

    /// <summary>
    /// Read by ApplyFilter and BuildSmileChart to choose the at-the-money strike. While it is null,
    /// no table row is marked ATM and no ATM marker is drawn on the smile.
    /// </summary>
    private decimal? _underlyingPrice;
    private decimal? _underlyingBaseline;
    private decimal? _optionBaseline;
    /// <summary>
    /// Both timers are DispatcherTimers, so their Tick handlers run on the UI thread. They are
    /// started after each successful row load and stopped by ClearData and Dispose.
    /// </summary>
    private readonly DispatcherTimer _priceTimer;
    private readonly DispatcherTimer _chartRefreshTimer;
    private bool _suppressUnderlyingLoad;  // 防止 OnExchangeChangedAsync 设置 null 时级联触发 OnUnderlyingChangedAsync
    private bool _showExpired;
    /// <summary>
    /// Bumped by every exchange change, underlying change and LoadDataAsync call. LoadDataAsync
    /// keeps its own copy and abandons its result when the counter has moved on. For example, a
    /// fetch started as version 4 is dropped if the user changes underlying, making it 5, before
    /// the fetch returns.
    /// </summary>
    private int _loadVersion;

    /// <summary>
    /// Prefixes the underlying with the exchange id when one is selected, so exchange "X" and
    /// underlying "ab01" give "X.ab01". The all-exchanges entry has an empty id and yields the bare
    /// underlying. This form is used for futures price, daily quote and intraday lookups, while the
    /// option list is queried with the exchange id and underlying passed separately.
    /// </summary>
    private string GetQualifiedSymbol()
        => string.IsNullOrEmpty(_selectedExchange?.ExchangeId) ? _selectedUnderlying : $"{_selectedExchange.ExchangeId}.{_selectedUnderlying}";

    public ObservableCollection<ExchangeItem> Exchanges { get; } = new();
    public ObservableCollection<SectorFilterItem> SectorFilters { get; } = new();
    public ObservableCollection<string> UnderlyingSymbols { get; } = new();
    public ObservableCollection<ExpiryMonthItem> ExpiryMonths { get; } = new();
    public ObservableCollection<OptionTypeFilterItem> OptionTypes { get; } = new();
    public ObservableCollection<OptionsChainRow> OptionChainRows { get; } = new();
    public DelegateCommand RefreshCommand { get; }

    public ExchangeItem? SelectedExchange
    {
        get => _selectedExchange;
        // Changing exchange always resets the underlying and expiry selections before fetching the
        // new exchange's underlyings. The returned task is not awaited, so errors are handled
        // inside OnExchangeChangedAsync.
        set { if (SetProperty(ref _selectedExchange, value)) OnExchangeChangedAsync(); }
    }

    public string SelectedUnderlying
    {
        get => _selectedUnderlying;
        set
        {
            // A change from the view starts the full underlying load unless OnExchangeChangedAsync
            // is mid-reset with the suppress flag set. Code that must change the selection without
            // a reload writes _selectedUnderlying directly and raises the notification instead.
            if (SetProperty(ref _selectedUnderlying, value) && !_suppressUnderlyingLoad)
                OnUnderlyingChangedAsync();
        }
    }

    public SectorFilterItem? SelectedSectorFilter
    {
        get => _selectedSectorFilter;
        // Only re-filters the underlying list already loaded for the current exchange; no service
        // call is made.
        set { if (SetProperty(ref _selectedSectorFilter, value)) ApplySectorFilterToUnderlyings(); }
    }

    public string AtmOptionSymbol
    {
        get => _atmOptionSymbol;
        set => SetProperty(ref _atmOptionSymbol, value);
    }
    public ExpiryMonthItem? SelectedExpiryMonth
    {
        get => _selectedExpiryMonth;
        // Choosing an expiry month refetches rows from the service rather than only refiltering
        // _allRows. ApplyFilter then narrows the fetched rows to the chosen month.
        set { if (SetProperty(ref _selectedExpiryMonth, value)) LoadDataAsync(); }
    }

    public OptionTypeFilterItem? SelectedOptionType
    {
        get => _selectedOptionType;
        // The option type is part of the service query, so a change here also refetches.
        set { if (SetProperty(ref _selectedOptionType, value)) LoadDataAsync(); }
    }

    public string SearchText
    {
        get => _searchText;
        // Search is applied to _allRows in memory only.
        set { if (SetProperty(ref _searchText, value)) ApplyFilter(); }
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public bool HasData
    {
        get => _hasData;
        set => SetProperty(ref _hasData, value);
    }

    public ISeries[]? SmileChartSeries
    {
        get => _smileChartSeries;
        // HasChart is computed from the smile series, so its change notification is raised here
        // whenever the series array is replaced.
        set { if (SetProperty(ref _smileChartSeries, value)) RaisePropertyChanged(nameof(HasChart)); }
    }

    public Axis[]? SmileXAxes
    {
        get => _smileXAxes;
        set => SetProperty(ref _smileXAxes, value);
    }

    public Axis[]? SmileYAxes
    {
        get => _smileYAxes;
        set => SetProperty(ref _smileYAxes, value);
    }

    /// <summary>
    /// True only for a non-null, non-empty array; a null array compares as false.
    /// </summary>
    public bool HasChart => _smileChartSeries?.Length > 0;

    // 标的当日走势
    public ISeries[]? UnderlyingChartSeries
    {
        get => _underlyingChartSeries;
        set => SetProperty(ref _underlyingChartSeries, value);
    }
    public Axis[]? UnderlyingXAxes { get => _underlyingXAxes; set => SetProperty(ref _underlyingXAxes, value); }
    public Axis[]? UnderlyingYAxes { get => _underlyingYAxes; set => SetProperty(ref _underlyingYAxes, value); }
    public ISeries[]? UnderlyingVolumeSeries
    {
        get => _underlyingVolumeSeries;
        set => SetProperty(ref _underlyingVolumeSeries, value);
    }
    public Axis[]? UnderlyingVolumeYAxes { get => _underlyingVolumeYAxes; set => SetProperty(ref _underlyingVolumeYAxes, value); }

    // 选中期权当日走势
    public ISeries[]? OptionChartSeries
    {
        get => _optionChartSeries;
        set => SetProperty(ref _optionChartSeries, value);
    }
    public Axis[]? OptionXAxes { get => _optionXAxes; set => SetProperty(ref _optionXAxes, value); }
    public Axis[]? OptionYAxes { get => _optionYAxes; set => SetProperty(ref _optionYAxes, value); }
    public ISeries[]? OptionVolumeSeries
    {
        get => _optionVolumeSeries;
        set => SetProperty(ref _optionVolumeSeries, value);
    }
    public Axis[]? OptionVolumeYAxes { get => _optionVolumeYAxes; set => SetProperty(ref _optionVolumeYAxes, value); }

    public decimal? UnderlyingPrice
    {
        get => _underlyingPrice;
        set => SetProperty(ref _underlyingPrice, value);
    }

    public decimal? UnderlyingBaseline
    {
        get => _underlyingBaseline;
        set => SetProperty(ref _underlyingBaseline, value);
    }
    public decimal? OptionBaseline
    {
        get => _optionBaseline;
        set => SetProperty(ref _optionBaseline, value);
    }

    public bool ShowExpired
    {
        get => _showExpired;
        // The expired flag is part of the service query, so toggling it refetches rows. The
        // expiry-month list is not rebuilt here; it comes from the query in
        // OnUnderlyingChangedAsync, which always excludes expired contracts.
        set { if (SetProperty(ref _showExpired, value)) LoadDataAsync(); }
    }

    public OptionsListViewModel(IFuturesDataService dataService, ISectorService sectorService)
    {
        _dataService = dataService;
        _sectorService = sectorService;

        RefreshCommand = new DelegateCommand(async () => await LoadDataAsync());

        // The first entry has an empty Value, which LoadDataAsync turns into a null type so the
        // service returns both sides. ApplyFilter then splits rows on OptionType 'C' and 'P'.
        OptionTypes.Add(new OptionTypeFilterItem { Value = "", Display = "全部类型" });
        OptionTypes.Add(new OptionTypeFilterItem { Value = "C", Display = "Call (看涨)" });
        OptionTypes.Add(new OptionTypeFilterItem { Value = "P", Display = "Put (看跌)" });

        // The timers are created before the SelectedOptionType assignment below. That setter runs
        // LoadDataAsync, which, with no underlying chosen yet, goes through ClearData and stops
        // them.
        _priceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _priceTimer.Tick += async (_, _) => await RefreshUnderlyingPriceAsync();

        _chartRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _chartRefreshTimer.Tick += async (_, _) => await RefreshIntradayChartsAsync();

        // Runs LoadDataAsync once. With no underlying selected yet, it only clears the view and
        // sets the prompt status.
        SelectedOptionType = OptionTypes[0];
        // Both loads start without being awaited, and each catches and logs its own errors. The
        // exchange list gets no selection here, so nothing further loads until the user picks one.
        _ = LoadExchangesAsync();
        _ = LoadSectorFiltersAsync();
    }

    private async Task LoadSectorFiltersAsync()
    {
        try
        {
            // Loads the filters for the "Options" category. The first item becomes the selection,
            // which runs ApplySectorFilterToUnderlyings. That call is a no-op until an exchange's
            // underlyings arrive, at which point the stored filter is applied.
            var items = await SectorFilterHelper.LoadAsync(_sectorService, "Options");
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                SectorFilters.Clear();
                foreach (var item in items)
                    SectorFilters.Add(item);
                SelectedSectorFilter = SectorFilters.FirstOrDefault();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LoadSectorFilters error: " + ex.Message);
        }
    }

    /// <summary>
    /// Rebuilds UnderlyingSymbols from _allUnderlyingSymbols using the selected sector's base
    /// codes; a null or empty code list keeps every symbol. Each symbol is mapped to a base code by
    /// SectorFilterHelper before the membership test.
    /// </summary>
    private void ApplySectorFilterToUnderlyings()
    {
        // Nothing to filter before OnExchangeChangedAsync has supplied symbols. The selected
        // filter stays stored and is applied when OnExchangeChangedAsync calls this method with
        // the loaded list.
        if (_allUnderlyingSymbols.Count == 0) return;

        var codes = _selectedSectorFilter?.BaseCodes;
        var filtered = (codes == null || codes.Count == 0)
            ? _allUnderlyingSymbols
            : _allUnderlyingSymbols
                .Where(s => codes.Contains(SectorFilterHelper.ToBaseCodeFromUnderlying(s)))
                .ToList();

        // The previous selection is kept so it can be restored after the bound collection is
        // rebuilt.
        var prev = _selectedUnderlying;

        UnderlyingSymbols.Clear();
        foreach (var s in filtered) UnderlyingSymbols.Add(s);

        if (UnderlyingSymbols.Count == 0)
        {
            // Written to the field rather than the property, so no underlying load starts for an
            // empty selection; the notification still updates the view.
            _selectedUnderlying = "";
            RaisePropertyChanged(nameof(SelectedUnderlying));
            ClearData();
            StatusText = "该板块暂无标的合约";
        }
        else
        {
            // A selection that survives the filter is only re-announced so the view shows it
            // again, with no reload. Otherwise the first symbol is selected through the setter,
            // which starts OnUnderlyingChangedAsync.
            if (!UnderlyingSymbols.Contains(prev))
                SelectedUnderlying = UnderlyingSymbols[0];
            else
                RaisePropertyChanged(nameof(SelectedUnderlying));
        }
    }

    private async Task LoadExchangesAsync()
    {
        try
        {
            var exchanges = await _dataService.GetExchangesAsync();
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Exchanges.Clear();
                // A leading entry with an empty ExchangeId stands for all exchanges. Selecting it
                // stops OnExchangeChangedAsync at the prompt, and GetQualifiedSymbol omits the
                // prefix for it.
                Exchanges.Add(new ExchangeItem { ExchangeId = "", DisplayName = "全部交易所" });
                foreach (var e in exchanges)
                    Exchanges.Add(new ExchangeItem { ExchangeId = e.ExchangeId, DisplayName = e.DisplayName });
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LoadExchanges error: " + ex.Message);
        }
    }

    /// <summary>
    /// The unfiltered underlying list of the current exchange. It is replaced only inside the
    /// dispatcher callback of OnExchangeChangedAsync.
    /// </summary>
    private List<string> _allUnderlyingSymbols = new();

    private async Task OnExchangeChangedAsync()
    {
        // The reset writes fields directly and raises notifications while the flag is set. A bound
        // control that echoes the cleared value back through SelectedUnderlying therefore does not
        // start a load for an empty underlying.
        _suppressUnderlyingLoad = true;
        UnderlyingSymbols.Clear();
        ExpiryMonths.Clear();
        _selectedUnderlying = "";
        _selectedExpiryMonth = null;
        RaisePropertyChanged(nameof(SelectedUnderlying));
        RaisePropertyChanged(nameof(SelectedExpiryMonth));
        _suppressUnderlyingLoad = false;
        // Bumping the version makes any LoadDataAsync still waiting on the previous exchange's
        // rows drop its result.
        _loadVersion++;
        ClearData();

        if (_selectedExchange == null || string.IsNullOrEmpty(_selectedExchange.ExchangeId))
        {
            StatusText = "请选择交易所和标的合约";
            return;
        }

        try
        {
            var exchangeId = _selectedExchange.ExchangeId;
            var symbols = await _dataService.GetOptionsUnderlyingSymbolsAsync(exchangeId);
            // If another exchange was picked while the request was in flight, this result belongs
            // to the old exchange and is discarded.
            if (exchangeId != _selectedExchange?.ExchangeId) return;
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Assigned and filtered on the UI thread because ApplySectorFilterToUnderlyings
                // rewrites the bound UnderlyingSymbols collection and may set SelectedUnderlying.
                _allUnderlyingSymbols = symbols;
                ApplySectorFilterToUnderlyings();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LoadUnderlying error: " + ex.Message);
        }
    }

    /// <summary>
    /// Loads the latest futures price and the option list for a newly chosen underlying in
    /// parallel, then derives the expiry-month list. The rows fetched here ignore the option type
    /// and expired flag and mainly seed the month list. The table itself is fetched again by
    /// LoadDataAsync once a month is selected.
    /// </summary>
    private async Task OnUnderlyingChangedAsync()
    {
        // 先清空到期月下拉框，避免流程中显示旧数据
        ExpiryMonths.Clear();
        _selectedExpiryMonth = null;
        RaisePropertyChanged(nameof(SelectedExpiryMonth));
        // Invalidates any in-flight LoadDataAsync for the previous underlying before its result
        // can repopulate the table.
        _loadVersion++;
        ClearData();

        var underlying = _selectedUnderlying;
        if (string.IsNullOrEmpty(underlying))
        {
            StatusText = "请选择标的合约";
            return;
        }

        IsLoading = true;
        StatusText = "加载中...";

        try
        {
            var qualifiedSymbol = GetQualifiedSymbol();
            // Both requests run concurrently. If either fails, awaiting Task.WhenAll throws into
            // the catch block below, which clears the view.
            var priceTask = _dataService.GetLatestFuturesPriceAsync(qualifiedSymbol);
            var rowsTask = _dataService.GetOptionsListAsync(_selectedExchange?.ExchangeId, underlying, null, false);
            await Task.WhenAll(priceTask, rowsTask);
            // This method stamps no version; it compares the captured underlying instead. A newer
            // selection made during the wait therefore wins, and this result is dropped.
            if (underlying != _selectedUnderlying) return;
            var price = priceTask.Result;
            var rows = rowsTask.Result;
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                UnderlyingPrice = price;
            });
            _allRows = rows;
            _priceTimer.Start();
            _chartRefreshTimer.Start();

            // Months are keyed as "yyyy-MM" strings, which sort chronologically as text. Rows
            // without an expiry date add no month, and several expiries within one month collapse
            // to a single label.
            var months = rows.Where(r => r.ExpiryDate.HasValue)
                             .Select(r => r.ExpiryDate!.Value.ToString("yyyy-MM"))
                             .Distinct().OrderBy(m => m).ToList();
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                ExpiryMonths.Clear();
                // The all-months entry is offered only when there is more than one month, and it
                // then becomes the default selection. With a single month, that month is selected
                // directly.
                if (months.Count > 1)
                    ExpiryMonths.Add(new ExpiryMonthItem { Label = "全部到期月" });
                foreach (var m in months)
                    ExpiryMonths.Add(new ExpiryMonthItem { Label = m });
                // Selecting the first item goes through the setter and starts LoadDataAsync. When
                // no row has an expiry date, the list stays empty and LoadDataAsync is called
                // directly so the table still loads.
                if (ExpiryMonths.Count > 0) SelectedExpiryMonth = ExpiryMonths[0];
                else LoadDataAsync();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LoadUnderlyingData error: " + ex.Message);
            StatusText = "加载失败: " + ex.Message;
            ClearData();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Fetches rows for the selected underlying with the chosen option type and expired flag,
    /// rebuilds the chain and smile via ApplyFilter, then loads the intraday charts. It is started
    /// by the month, type and expired setters, the refresh command and the constructor.
    /// </summary>
    private async Task LoadDataAsync()
    {
        var underlying = _selectedUnderlying;
        if (string.IsNullOrEmpty(underlying))
        {
            ClearData();
            StatusText = "请选择标的合约";
            return;
        }

        // Each call takes a fresh version number. After each await, a mismatch means a newer load
        // or a selection change has begun, and this call stops without touching the status text.
        var version = ++_loadVersion;
        IsLoading = true;
        HasData = false;
        StatusText = "加载中...";

        try
        {
            // The empty "all types" value becomes null for the service query.
            var optionType = _selectedOptionType?.Value == "" ? null : _selectedOptionType?.Value;
            var rows = await _dataService.GetOptionsListAsync(_selectedExchange?.ExchangeId, underlying, optionType, _showExpired);
            if (version != _loadVersion) return;
            _allRows = rows;
            _priceTimer.Start();
            _chartRefreshTimer.Start();
            // ApplyFilter must run before the chart load, because LoadIntradayChartsAsync finds
            // the ATM option in the OptionChainRows that ApplyFilter builds.
            ApplyFilter();
            await LoadIntradayChartsAsync();
            if (version != _loadVersion) return;
            StatusText = $"共 {rows.Count} 个合约";
            // The count and HasData reflect the full fetched set, not what survives the month or
            // search filter.
            HasData = rows.Count > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LoadData error: " + ex.Message);
            StatusText = "加载失败: " + ex.Message;
            ClearData();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Narrows _allRows by expiry month and search text, then pairs calls and puts by strike into
    /// OptionChainRows. It rebuilds the smile chart from the same filtered calls and puts.
    /// </summary>
    private void ApplyFilter()
    {
        var filtered = _allRows.AsEnumerable();

        // An empty label or the all-months label disables the month filter.
        if (_selectedExpiryMonth != null && _selectedExpiryMonth.Label != "" && _selectedExpiryMonth.Label != "全部到期月")
        {
            filtered = filtered.Where(r => r.ExpiryDate.HasValue && r.ExpiryDate.Value.ToString("yyyy-MM") == _selectedExpiryMonth.Label);
        }
        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            // Matching is case-insensitive on a trimmed query and tests whether the option symbol
            // or its underlying symbol contains it.
            var q = _searchText.Trim().ToUpper();
            filtered = filtered.Where(r =>
                r.Symbol.ToUpper().Contains(q) ||
                r.UnderlyingSymbol.ToUpper().Contains(q));
        }

        filtered = filtered.OrderBy(r => r.StrikePrice);

        // 按 行权价 对齐为一行：左 Call 右 Put
        var all = filtered.ToList();
        var calls = all.Where(r => r.OptionType == 'C').OrderBy(r => r.StrikePrice).ToList();
        var puts = all.Where(r => r.OptionType == 'P').OrderBy(r => r.StrikePrice).ToList();

        // The strike axis is the union of call and put strikes, so a strike listed on only one
        // side still gets a row, with the other side blank.
        var strikes = calls.Select(c => c.StrikePrice)
            .Union(puts.Select(p => p.StrikePrice))
            .Distinct().OrderBy(s => s).ToList();

        // If several rows share a type and strike, only the first is shown; the rest are left out
        // of the table.
        var firstCallByStrike = calls.GroupBy(c => c.StrikePrice).ToDictionary(g => g.Key, g => g.First());
        var firstPutByStrike = puts.GroupBy(p => p.StrikePrice).ToDictionary(g => g.Key, g => g.First());

        OptionChainRows.Clear();
        foreach (var strike in strikes)
        {
            firstCallByStrike.TryGetValue(strike, out var call);
            firstPutByStrike.TryGetValue(strike, out var put);

            // The ATM row is the strike closest to the underlying price. MinBy keeps the first
            // minimum in ascending order, so on a tie the lower strike wins. With strikes 2900,
            // 3000 and 3100 and a price of 3040, the distances are 140, 40 and 60, so 3000 is ATM.
            // At a price of 3050, 3000 and 3100 are both 50 away, and 3000 is chosen.
            bool isAtm = _underlyingPrice.HasValue
                && strikes.MinBy(s => Math.Abs((double)(s - _underlyingPrice.Value))) == strike;

            var callShortSym = call != null ? ProductChineseName.GetOptionShortSymbol(
                    call.Symbol, call.OptionType, call.StrikePrice, call.ProductId, call.ExchangeId) : "";
            var putShortSym = put != null ? ProductChineseName.GetOptionShortSymbol(
                    put.Symbol, put.OptionType, put.StrikePrice, put.ProductId, put.ExchangeId) : "";
            // The tooltip names each side that exists with its short display symbol and full
            // symbol, with the put line separated by a newline.
            var tooltip = (call != null ? $"看涨 {callShortSym} ({call.Symbol})" : "")
                        + (put != null ? $"\n看跌 {putShortSym} ({put.Symbol})" : "");

            // A missing side leaves prices, IV, delta and change fields null, while volume, open
            // interest and daily OI change default to zero.
            OptionChainRows.Add(new OptionsChainRow
            {
                // ATM
                StrikePrice = strike,
                IsAtm = isAtm,

                // Call
                CallSymbol = call?.Symbol ?? "",
                CallSymbolDisplay = callShortSym,
                CallLastPrice = call?.LastPrice,
                CallBidPrice = call?.BidPrice1,
                CallAskPrice = call?.AskPrice1,
                CallVolume = call?.Volume ?? 0,
                CallOpenInterest = call?.OpenInterest ?? 0,
                CallIV = call?.ImpliedVolatility,
                CallDelta = call?.GreeksDelta,
                CallChangeAmount = call?.ChangeAmount,
                CallChangePercent = call?.ChangePercent,
                CallDailyOiChange = call?.DailyOiChange ?? 0,

                // Put
                PutSymbol = put?.Symbol ?? "",
                PutSymbolDisplay = putShortSym,
                PutLastPrice = put?.LastPrice,
                PutBidPrice = put?.BidPrice1,
                PutAskPrice = put?.AskPrice1,
                PutVolume = put?.Volume ?? 0,
                PutOpenInterest = put?.OpenInterest ?? 0,
                PutIV = put?.ImpliedVolatility,
                PutDelta = put?.GreeksDelta,
                PutChangeAmount = put?.ChangeAmount,
                PutChangePercent = put?.ChangePercent,
                PutDailyOiChange = put?.DailyOiChange ?? 0,

                RowToolTip = tooltip
            });
        }

        // The smile uses the filtered lists, so the month and search filters also shape the curve.
        BuildSmileChart(calls, puts);
    }

    /// <summary>
    /// Builds up to four series: a mid-IV smile, an ATM marker, and faint raw call and put IV
    /// curves. IV values are multiplied by 100 to plot as percent.
    /// </summary>
    private void BuildSmileChart(List<OptionsListRow> calls, List<OptionsListRow> puts)
    {
        // 构建按行权价映射的 IV 查找
        var callLookup = calls.Where(c => c.ImpliedVolatility.HasValue && c.StrikePrice > 0)
            .GroupBy(c => c.StrikePrice)
            .ToDictionary(g => g.Key, g => g.First().ImpliedVolatility!.Value);
        var putLookup = puts.Where(p => p.ImpliedVolatility.HasValue && p.StrikePrice > 0)
            .GroupBy(p => p.StrikePrice)
            .ToDictionary(g => g.Key, g => g.First().ImpliedVolatility!.Value);

        // Each lookup holds only positive strikes that have an IV, taking the first row per
        // strike. The combined strike list is ascending.
        var strikes = callLookup.Keys.Union(putLookup.Keys).OrderBy(s => s).ToList();
        var midPoints = strikes.Select(strike =>
        {
            double? callIv = callLookup.ContainsKey(strike) ? (double)callLookup[strike] * 100.0 : null;
            double? putIv = putLookup.ContainsKey(strike) ? (double)putLookup[strike] * 100.0 : null;
            double mid;
            // Mid IV averages both sides when both exist; for example, a call IV of 0.20 and a put
            // IV of 0.24 give 20 and 24, so the mid is 22. Otherwise the single available side is
            // used as is.
            if (callIv.HasValue && putIv.HasValue) mid = (callIv.Value + putIv.Value) / 2;
            else if (callIv.HasValue) mid = callIv.Value;
            else if (putIv.HasValue) mid = putIv.Value;
            else return null;
            return new ObservablePoint((double)strike, mid);
        }).Where(p => p != null).Cast<ObservablePoint>().ToArray();

        var series = new List<ISeries>();

        // 中点 IV（主曲线）
        if (midPoints.Length > 1)
        {
            // The main curve and the ATM marker are drawn only with at least two mid points. A
            // single strike gives no smile line and no marker, though raw call and put points can
            // still appear.
            series.Add(new LineSeries<ObservablePoint>
            {
                Values = midPoints,
                Name = "Mid IV (Call+Put)/2",
                LineSmoothness = 0.5,
                Stroke = new SolidColorPaint(new SKColor(156, 39, 176), 3),
                Fill = null,
                GeometrySize = 6,
                GeometryStroke = new SolidColorPaint(new SKColor(156, 39, 176), 2),
                GeometryFill = new SolidColorPaint(new SKColor(255, 255, 255, 200))
            });

            // 平值线：以中点 IV 而非 Put IV
            if (_underlyingPrice.HasValue && _underlyingPrice.Value > 0)
            {
                // ATM here is the nearest strike among those with an IV. It can therefore differ
                // from the row marked IsAtm in the table when the nearest listed strike has no IV
                // on either side.
                var nearest = strikes.MinBy(s => Math.Abs((double)(s - _underlyingPrice.Value)));
                if (nearest > 0)
                {
                    // The strike is matched to a mid point with a 0.01 tolerance after the
                    // decimal-to-double conversion. The marker is a vertical segment from zero IV
                    // up to that point.
                    var mid = midPoints.FirstOrDefault(p => p.X.HasValue && Math.Abs(p.X!.Value - (double)nearest) < 0.01);
                    if (mid?.X != null)
                    {
                        series.Add(new LineSeries<ObservablePoint>
                        {
                            Values = new[] {
                                    new ObservablePoint(mid.X.Value, 0),
                                    mid
                                },
                            Name = "ATM",
                            Stroke = new SolidColorPaint(new SKColor(244, 67, 54), 2),
                            Fill = null,
                            GeometrySize = 10,
                            GeometryStroke = new SolidColorPaint(new SKColor(244, 67, 54), 3),
                            GeometryFill = new SolidColorPaint(new SKColor(244, 67, 54))
                        });
                    }
                }
            }
        }

        // 保留原始 Call 曲线（橙色，半透明）
        if (callLookup.Count > 0)
        {
            // The raw curves plot each side's own IV in percent; alpha values of 80 and 100 keep
            // them faint behind the mid curve.
            var callPoints = callLookup.Select(kv =>
                new ObservablePoint((double)kv.Key, (double)kv.Value * 100)).ToArray();
            series.Add(new LineSeries<ObservablePoint>
            {
                Values = callPoints,
                Name = "Call IV",
                LineSmoothness = 0.2,
                Stroke = new SolidColorPaint(new SKColor(255, 152, 0, 80), 1) { },
                Fill = null,
                GeometrySize = 4,
                GeometryStroke = new SolidColorPaint(new SKColor(255, 152, 0, 100), 1) { },
                GeometryFill = null
            });
        }

        // 保留原始 Put 曲线（蓝色，半透明）
        if (putLookup.Count > 0)
        {
            var putPoints = putLookup.Select(kv =>
                new ObservablePoint((double)kv.Key, (double)kv.Value * 100)).ToArray();
            series.Add(new LineSeries<ObservablePoint>
            {
                Values = putPoints,
                Name = "Put IV",
                LineSmoothness = 0.2,
                Stroke = new SolidColorPaint(new SKColor(33, 150, 243, 80), 1) { },
                Fill = null,
                GeometrySize = 4,
                GeometryStroke = new SolidColorPaint(new SKColor(33, 150, 243, 100), 1) { },
                GeometryFill = null
            });
        }

        // An empty series list becomes null so HasChart reports false. The axes are replaced on
        // every build.
        SmileChartSeries = series.Count > 0 ? series.ToArray() : null;

        SmileXAxes = new[]
        {
            new Axis
            {
                Name = "行权价",
                NameTextSize = 12,
                TextSize = 11,
                MinLimit = null,
                MaxLimit = null
            }
        };

        SmileYAxes = new[]
        {
            new Axis
            {
                // The IV axis starts at zero and labels values with one decimal and a percent
                // sign, so 22 shows as "22.0%".
                Name = "隐含波动率 (%)",
                NameTextSize = 12,
                TextSize = 11,
                MinLimit = 0,
                MaxLimit = null,
                Labeler = value => value.ToString("F1") + "%"
            }
        };
    }

    /// <summary>
    /// Builds two intraday charts: the underlying over the current trading session against a
    /// prior-day baseline, and the chain's ATM option against its own first tick. When the session
    /// has no underlying data, it steps back one day at a time for up to five days. Errors are
    /// logged and leave the charts as they were.
    /// </summary>
    private async Task LoadIntradayChartsAsync()
    {
        try
        {
            var underlying = _selectedUnderlying;
            if (string.IsNullOrEmpty(underlying)) return;

            // Find ATM option from built rows on the UI thread
            string? atmOptionSymbol = null;
            string? atmOptionDisplay = null;
            // OptionChainRows is read on the UI thread, where the view binds it. The ATM row's
            // call is preferred, and its put is used when the strike has no call.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var atmRow = OptionChainRows.FirstOrDefault(r => r.IsAtm);
                if (atmRow != null)
                {
                    atmOptionSymbol = !string.IsNullOrEmpty(atmRow.CallSymbol) ? atmRow.CallSymbol : atmRow.PutSymbol;
                    atmOptionDisplay = !string.IsNullOrEmpty(atmRow.CallSymbol) ? atmRow.CallSymbolDisplay : atmRow.PutSymbolDisplay;
                    AtmOptionSymbol = string.IsNullOrEmpty(atmOptionDisplay) ? atmOptionSymbol : atmOptionDisplay;
                }
            });
            var qualifiedRoot = GetQualifiedSymbol();

            // 基准价 + 日线（用 qualified symbol 匹配 daily_quotes 的 underlying_symbol）
            DateTime dayStart, dayEnd;
            string dayLabel;
            // Baseline priority is previous settlement, then previous close, then close. With no
            // daily quote, or none of these set, the baseline stays 0 and may later come from the
            // first tick.
            var daily = await _dataService.GetLatestDailyQuoteAsync(qualifiedRoot);
            double baselinePrice = 0;
            string baselineKind = "昨结";
            if (daily?.PreSettlement is { } preSettle)
            { baselinePrice = (double)preSettle; baselineKind = "昨结"; }
            else if (daily?.PreClose is { } preClose)
            { baselinePrice = (double)preClose; baselineKind = "昨收"; }
            else if (daily?.Close is { } close)
            { baselinePrice = (double)close; baselineKind = "昨收"; }
            _logger.LogInformation($"Baseline for {underlying} (qualified={GetQualifiedSymbol()}): {baselinePrice} ({baselineKind}), dailyQuote={(daily != null ? "有" : "无")}");

            (dayStart, dayEnd) = TradingSessionHelper.GetSessionDataRange();
            dayLabel = TradingSessionHelper.GetSessionLabel();
            _logger.LogInformation($"Session range: {dayStart:yyyy-MM-dd HH:mm} ~ {dayEnd:yyyy-MM-dd HH:mm}");

            var underlyingTicks = await _dataService.GetIntradayQuotesAsync(
                qualifiedRoot, dayStart, dayEnd);

            if (underlyingTicks.Count == 0)
            {
                // The fallback shifts both ends of the session by whole days, from 1 to 5, and
                // stops at the first range with ticks; that range and a prior-day label then
                // replace the current ones. If all five days are empty, the underlying chart is
                // skipped.
                for (int day = 1; day <= 5; day++)
                {
                    var tryStart = dayStart.AddDays(-day);
                    var tryEnd = dayEnd.AddDays(-day);
                    underlyingTicks = await _dataService.GetIntradayQuotesAsync(
                        qualifiedRoot, tryStart, tryEnd);
                    _logger.LogWarning($"Fallback day {day}: {tryStart:MM/dd HH:mm}~{tryEnd:MM/dd HH:mm} -> {underlyingTicks.Count} ticks");
                    if (underlyingTicks.Count > 0)
                    {
                        dayStart = tryStart;
                        dayEnd = tryEnd;
                        dayLabel = $"前交易日 ({tryStart:MM/dd})";
                        break;
                    }
                }
            }

            _logger.LogInformation($"Underlying ticks: {underlyingTicks.Count}, baselinePrice={baselinePrice}");

            // Used only when the daily quote gave no positive baseline. The first tick with a
            // positive price stands in and is labelled as the opening price.
            if (baselinePrice <= 0 && underlyingTicks.Count > 0)
            {
                var firstTick = underlyingTicks.FirstOrDefault(t => t.LastPrice is > 0);
                if (firstTick != null)
                {
                    baselinePrice = (double)firstTick.LastPrice!.Value;
                    baselineKind = "开盘价";
                    _logger.LogWarning($"Fallback baseline: first tick price {baselinePrice}");
                }
            }

            // A chart is built only with both ticks and a positive baseline.
            if (underlyingTicks.Count > 0 && baselinePrice > 0)
            {
                var qualifiedSymbol = $"标的·{dayLabel} {dayStart:MM/dd} ({baselineKind}:{baselinePrice:F2})";
                var result = IntradayChartBuilder.BuildFromFutures(
                    underlyingTicks, baselinePrice, qualifiedSymbol,
                    underlying,
                    dayStart, dayEnd);

                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Dropped if the user switched underlying while ticks were loading, so a late
                    // result cannot overwrite the new underlying's chart.
                    if (underlying != _selectedUnderlying) return;
                    UnderlyingChartSeries = result.Series;
                    UnderlyingXAxes = result.XAxes;
                    UnderlyingYAxes = result.YAxes;
                    UnderlyingVolumeSeries = result.VolumeSeries;
                    UnderlyingVolumeYAxes = result.VolumeYAxes;
                    UnderlyingBaseline = (decimal)baselinePrice;
                });
                _logger.LogInformation($"Underlying chart built: {result.Series.Length} series, vol={result.VolumeSeries.Length} bars");
            }
            else
            {
                _logger.LogWarning($"Skipping underlying chart: ticks={underlyingTicks.Count}, baseline={baselinePrice}");
            }

            // 选中期权当日走势（带 fallback）
            if (!string.IsNullOrEmpty(atmOptionSymbol))
            {
                // Option ticks are queried over the same range the underlying used, which may
                // already be a fallback day.
                var optionTicks = await _dataService.GetOptionIntradayQuotesAsync(atmOptionSymbol!, dayStart, dayEnd);

                // The option fallback runs only when the underlying has ticks, counting back from
                // that range. The option chart keeps dayStart, dayEnd and dayLabel from the
                // underlying even if its ticks came from an earlier day.
                if (optionTicks.Count == 0 && underlyingTicks.Count > 0)
                {
                    for (int day = 1; day <= 5; day++)
                    {
                        var tryStart = dayStart.AddDays(-day);
                        var tryEnd = dayEnd.AddDays(-day);
                        optionTicks = await _dataService.GetOptionIntradayQuotesAsync(atmOptionSymbol!, tryStart, tryEnd);
                        _logger.LogWarning($"Option fallback day {day}: {optionTicks.Count} ticks");
                        if (optionTicks.Count > 0) break;
                    }
                }

                // The option's baseline is its own first positive tick price, as no option daily
                // quote is loaded here. The underlying's baseline is a futures price.
                var optionBaseline = (double)(optionTicks.FirstOrDefault(t => t.LastPrice is > 0)?.LastPrice ?? 0);
                _logger.LogInformation($"Option ticks: {optionTicks.Count}, baselinePrice={optionBaseline}");

                if (optionTicks.Count > 0 && optionBaseline > 0)
                {
                    // The short display symbol is preferred for the chart label, falling back to
                    // the full symbol.
                    var displaySymbol = string.IsNullOrEmpty(atmOptionDisplay) ? atmOptionSymbol : atmOptionDisplay;
                    var optionQualifiedSymbol = $"期权·{displaySymbol} {dayLabel} {dayStart:MM/dd} (开盘价:{optionBaseline:F2})";
                    var optResult = IntradayChartBuilder.BuildFromOptions(
                        optionTicks, optionBaseline, optionQualifiedSymbol,
                        displaySymbol,
                        dayStart, dayEnd);

                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // Same guard as the underlying chart: a result for a previous underlying
                        // is not applied.
                        if (underlying != _selectedUnderlying) return;
                        OptionChartSeries = optResult.Series;
                        OptionXAxes = optResult.XAxes;
                        OptionYAxes = optResult.YAxes;
                        OptionVolumeSeries = optResult.VolumeSeries;
                        OptionVolumeYAxes = optResult.VolumeYAxes;
                        OptionBaseline = (decimal)optionBaseline;
                    });
                    _logger.LogInformation($"Option chart built: {optResult.Series.Length} series, vol={optResult.VolumeSeries.Length} bars");
                }
                else
                {
                    _logger.LogWarning($"Skipping option chart: ticks={optionTicks.Count}, baseline={optionBaseline}");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LoadIntradayCharts error: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs every 30 seconds. Inside TradingSessionHelper's clear window, it blanks the intraday
    /// series and the price. During a session, with a chain shown, it rebuilds both charts, and
    /// outside both cases it does nothing. Errors are swallowed, so a failed tick leaves the timer
    /// running.
    /// </summary>
    private async Task RefreshIntradayChartsAsync()
    {
        try
        {
            if (TradingSessionHelper.IsWithinClearWindow())
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    UnderlyingChartSeries = null; UnderlyingVolumeSeries = null;
                    OptionChartSeries = null; OptionVolumeSeries = null;
                    UnderlyingPrice = null;
                });
                return;
            }
            if (TradingSessionHelper.IsInSession() && OptionChainRows.Count > 0)
            {
                await LoadIntradayChartsAsync();
            }
        }
        catch { /* ignore refresh errors */ }
    }

    /// <summary>
    /// Runs every 5 seconds and updates only UnderlyingPrice. The ATM flag and smile marker pick up
    /// the new price on the next ApplyFilter, not immediately.
    /// </summary>
    private async Task RefreshUnderlyingPriceAsync()
    {
        try
        {
            if (string.IsNullOrEmpty(_selectedUnderlying)) return;
            var price = await _dataService.GetLatestFuturesPriceAsync(GetQualifiedSymbol());
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => UnderlyingPrice = price);
        }
        catch { }
    }

    /// <summary>
    /// Resets the table, flags and series, and stops both timers so a cleared selection is not
    /// refreshed until the next successful load restarts them. Axes and baselines are left as they
    /// were; only the series are nulled.
    /// </summary>
    private void ClearData()
    {
        _priceTimer?.Stop();
        _chartRefreshTimer?.Stop();
        OptionChainRows.Clear();
        _allRows.Clear();
        HasData = false;
        SmileChartSeries = null;
        // 重置走势图表（关键：ViewModel 可复用，图表不会被销毁）
        UnderlyingChartSeries = null;
        UnderlyingVolumeSeries = null;
        OptionChartSeries = null;
        OptionVolumeSeries = null;
    }

    /// <summary>
    /// Only stops the timers; their Tick handlers stay attached.
    /// </summary>
    public void Dispose()
    {
        _priceTimer?.Stop();
        _chartRefreshTimer?.Stop();
    }
}
