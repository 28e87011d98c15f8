/*
 * View model for a futures broker ranking screen, where picking an exchange, a date, a product and
 * then an instrument loads rankings step by step. The constructor starts the exchange load. Each
 * load picks the first item it gets, and that property setter starts the next load, so one
 * selection runs the whole chain down to RefreshDataAsync. A refresh fills the volume, long, short
 * and net ranking lists for the chosen instrument, with day-over-day changes taken from the
 * nearest earlier day that has data. It also builds a product-wide analysis of long and short
 * holdings. A version counter drops results from refreshes that a newer one has overtaken, and
 * CollectDataAsync syncs the chosen day through the data service and then refreshes.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;

namespace Futures.Module.Futures.ViewModels;

public class FuturesRankingQueryViewModel : BindableBase
{
    private readonly IExchangeRankingService _service;
    /// <summary>
    /// Static, so every instance of this view model shares one logger.
    /// </summary>
    private static readonly ILogger _logger = LogManager.CreateLogger("FuturesRankingQueryVM");
    private readonly IDataSyncService _dataSync;

    /// <summary>
    /// These bound collections are changed only inside dispatcher callbacks, so list updates run on
    /// the UI thread.
    /// </summary>
    public ObservableCollection<ExchangeStatus> Exchanges { get; } = new();
    public ObservableCollection<string> Products { get; } = new();
    public ObservableCollection<string> Instruments { get; } = new();
    public ObservableCollection<BrokerRankRow> VolumeRankings { get; } = new();
    public ObservableCollection<BrokerRankRow> LongPositionRankings { get; } = new();
    public ObservableCollection<BrokerRankRow> ShortPositionRankings { get; } = new();
    public ObservableCollection<BrokerRankRow> NetPositionRankings { get; } = new();

    private ExchangeStatus? _selectedExchange;
    public ExchangeStatus? SelectedExchange
    {
        get => _selectedExchange;
        // The product load is started and not awaited. LoadProductsAsync catches its own
        // exceptions and shows them in StatusText.
        set { if (SetProperty(ref _selectedExchange, value)) LoadProductsAsync(); }
    }

    private string? _selectedProduct;
    public string? SelectedProduct
    {
        get => _selectedProduct;
        // Clearing the instruments and setting SelectedInstrument to null first runs
        // RefreshDataAsync, which returns at once with no instrument. It also means the later pick
        // of the first instrument always counts as a change and starts a real refresh.
        set { if (SetProperty(ref _selectedProduct, value)) { Instruments.Clear(); SelectedInstrument = null; LoadInstrumentsAsync(); } }
    }

    private string? _selectedInstrument;
    public string? SelectedInstrument
    {
        get => _selectedInstrument;
        set { if (SetProperty(ref _selectedInstrument, value)) { RefreshDataAsync(); } }
    }

    private DateTime _selectedDate = DateTime.Today;
    public DateTime SelectedDate
    {
        get => _selectedDate;
        // A new date restarts the chain at the product level, since both the product and the
        // instrument lists depend on the date.
        set { if (SetProperty(ref _selectedDate, value)) { LoadProductsAsync(); } }
    }

    // ── 品种综合分析结果 ────────────────────────────────────
    private string _analysisLongText = "";
    public string AnalysisLongText { get => _analysisLongText; set => SetProperty(ref _analysisLongText, value); }

    private string _analysisShortText = "";
    public string AnalysisShortText { get => _analysisShortText; set => SetProperty(ref _analysisShortText, value); }

    private string _analysisSummaryText = "";
    public string AnalysisSummaryText { get => _analysisSummaryText; set => SetProperty(ref _analysisSummaryText, value); }

    private bool _hasAnalysisResult;
    public bool HasAnalysisResult { get => _hasAnalysisResult; set => SetProperty(ref _hasAnalysisResult, value); }

    private string _disagreementLevel = "";
    public string DisagreementLevel { get => _disagreementLevel; set => SetProperty(ref _disagreementLevel, value); }

    private bool _isAnalysisExpanded = true;
    public bool IsAnalysisExpanded { get => _isAnalysisExpanded; set => SetProperty(ref _isAnalysisExpanded, value); }

    public ICommand ToggleAnalysisCommand { get; }

    private bool _isLoading;
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    private string _statusText = "就绪";
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    private string _titleText = "持仓龙虎榜";
    public string TitleText { get => _titleText; set => SetProperty(ref _titleText, value); }

    private bool _hasData;
    public bool HasData { get => _hasData; set => SetProperty(ref _hasData, value); }

    public ICommand RefreshCommand { get; }
    public ICommand CollectCommand { get; }

    public FuturesRankingQueryViewModel(IExchangeRankingService service, IDataSyncService dataSync)
    {
        _service = service;
        _dataSync = dataSync;
        RefreshCommand = new DelegateCommand(async () => await RefreshDataAsync());
        CollectCommand = new DelegateCommand(async () => await CollectDataAsync());
        ToggleAnalysisCommand = new DelegateCommand(() => { IsAnalysisExpanded = !IsAnalysisExpanded; });
        // The task is discarded because a constructor cannot await. LoadExchangesAsync catches its
        // own exceptions.
        _ = LoadExchangesAsync();
    }

    private async Task LoadExchangesAsync()
    {
        try
        {
            var exchanges = await _service.GetExchangesByAssetAsync(AssetType.Futures);
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Exchanges.Clear();
                foreach (var ex in exchanges) Exchanges.Add(ex);
                // Selecting the first exchange is what starts the product load and the rest of the
                // chain.
                if (Exchanges.Count > 0) SelectedExchange = Exchanges[0];
            });
        }
        catch (Exception ex) { StatusText = "加载交易所失败: " + ex.Message; }
    }

    private async Task LoadProductsAsync()
    {
        var exchangeId = SelectedExchange?.ExchangeId;
        if (string.IsNullOrEmpty(exchangeId)) return;
        try
        {
            var date = DateOnly.FromDateTime(SelectedDate);
            var products = await _service.GetProductsAsync(exchangeId, date, isFutures: true);
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The old product is kept so it can be restored if the new date or exchange
                // returns no products.
                var oldProduct = _selectedProduct;
                Products.Clear();
                foreach (var p in products)
                {
                    var cn = global::Futures.Core.Models.ProductChineseName.GetChineseName(p);
                    // Labels take the form "CODE-name", for example "AB-name", or just "AB" when
                    // no name is found. GetProductCode later cuts the code back out of the label.
                    Products.Add(string.IsNullOrEmpty(cn) ? p.ToUpper() : $"{p.ToUpper()}-{cn}");
                }

                if (Products.Count > 0)
                {
                    // The field is cleared without notification so the next assignment always
                    // counts as a change. Even if the first label matches the old selection, the
                    // instruments reload for the new exchange or date.
                    _selectedProduct = null;
                    SelectedProduct = Products[0];
                    StatusText = $"已加载 {Products.Count} 个品种，请选择合约";
                }
                else
                {
                    // With an empty product list, the old selection is put back and a change is
                    // raised so bindings read it again. The instrument and ranking lists stay as
                    // they were.
                    _selectedProduct = oldProduct;
                    RaisePropertyChanged(nameof(SelectedProduct));
                    StatusText = $"{SelectedDate:yyyy-MM-dd} 该交易所无数据，请选择其他日期";
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LoadProducts error: " + ex.Message);
            StatusText = "加载品种失败: " + ex.Message;
        }
    }

    private async Task LoadInstrumentsAsync()
    {
        var exchangeId = SelectedExchange?.ExchangeId;
        // An empty product code, from a null or empty label, stops the load before any service
        // call.
        var productId = GetProductCode(SelectedProduct);
        if (string.IsNullOrEmpty(exchangeId) || string.IsNullOrEmpty(productId)) return;
        try
        {
            var date = DateOnly.FromDateTime(SelectedDate);
            var instrumentList = await _service.GetInstrumentsAsync(exchangeId, date, productId, isFutures: true);
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var oldInst = _selectedInstrument;
                Instruments.Clear();
                foreach (var inst in instrumentList)
                    Instruments.Add(inst);
                if (Instruments.Count > 0)
                {
                    SelectedInstrument = Instruments[0];
                    StatusText = $"已加载 {Instruments.Count} 个合约";
                }
                else
                {
                    // With no instruments, the field is restored without going through the setter,
                    // so no refresh starts. A notification still updates the bindings.
                    _selectedInstrument = oldInst;
                    RaisePropertyChanged(nameof(SelectedInstrument));
                    StatusText = $"{SelectedDate:yyyy-MM-dd} 品种 {productId} 无合约数据，请选择其他日期或品种";
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LoadInstruments error: " + ex.Message);
            StatusText = "加载合约失败: " + ex.Message;
        }
    }

    /// <summary>
    /// Raised at the start of each refresh that passes its checks. Its callbacks apply results,
    /// errors and the IsLoading reset only while their captured version is still the latest, so a
    /// slow older query cannot overwrite a newer one.
    /// </summary>
    private int _refreshVersion;

    private async Task RefreshDataAsync()
    {
        var exchangeId = SelectedExchange?.ExchangeId;
        var productId = GetProductCode(SelectedProduct);
        var instrumentId = SelectedInstrument;
        // The product code may be empty here. Only the exchange and the instrument are required.
        if (string.IsNullOrEmpty(exchangeId) || string.IsNullOrEmpty(instrumentId)) return;
        var version = ++_refreshVersion;

        IsLoading = true; HasData = false;
        try
        {
            var date = DateOnly.FromDateTime(SelectedDate);
            var allData = await _service.GetRankingsAsync(exchangeId, date, productId, isFutures: true);
            var instrumentData = allData.Where(e => e.InstrumentId == instrumentId).ToList();

            // 查找最近可用日（跳过周末/节假日），查询前7天
            var prevDataMap = new Dictionary<(string ShortName, int DataTypeId), long>();
            // Calendar days 1 to 7 before the date are tried in order, and the first day with rows
            // for this instrument is used. A Monday with Friday data stops at offset 3. If none of
            // the seven days has data, the map stays empty and each row falls back to its own
            // VarVolume.
            for (int offset = 1; offset <= 7; offset++)
            {
                var prevDate = date.AddDays(-offset);
                try
                {
                    var prevData = await _service.GetRankingsAsync(exchangeId, prevDate, productId, isFutures: true);
                    var prevInstrumentData = prevData.Where(e => e.InstrumentId == instrumentId).ToList();
                    if (prevInstrumentData.Count > 0)
                    {
                        foreach (var e in prevInstrumentData)
                            prevDataMap[(e.ShortName, e.DataTypeId)] = e.Volume;
                        break;
                    }
                }
                catch { /* 非交易日无数据，继续向前查找 */ }
            }

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // This is checked on the UI thread, so the version test and the list updates
                // cannot interleave with another callback.
                if (version != _refreshVersion) return;
                PopulateCards(instrumentData, prevDataMap);
                HasData = true; TitleText = $"持仓龙虎榜 — {instrumentId}";
                StatusText = $"{SelectedExchange?.ChineseName} | {instrumentId} | {SelectedDate:yyyy-MM-dd} | 共 {instrumentData.Count} 条记录";
            });

            // 计算品种综合分析，结果通过 dispatcher 写入绑定属性
            var analysisResult = ComputeProductAnalysis(allData, productId);
            // The analysis is written in a second dispatcher step, so it can arrive after the
            // cards. It has its own staleness check.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (version != _refreshVersion) return;
                AnalysisLongText = analysisResult.LongText;
                AnalysisShortText = analysisResult.ShortText;
                AnalysisSummaryText = analysisResult.SummaryText;
                DisagreementLevel = analysisResult.Disagreement;
                HasAnalysisResult = analysisResult.HasResult;
                IsAnalysisExpanded = true;
            });
        }
        catch (Exception ex) { if (version == _refreshVersion) StatusText = "查询失败: " + ex.Message; }
        finally { if (version == _refreshVersion) IsLoading = false; }
    }

    private async Task CollectDataAsync()
    {
        var exchangeId = SelectedExchange?.ExchangeId;
        var exchangeName = SelectedExchange?.ChineseName ?? exchangeId;
        // The exchange serves only as a precondition and in the status text. The sync call gets
        // just the date range.
        if (string.IsNullOrEmpty(exchangeId)) return;
        // Skips the sync while a refresh or another sync is running.
        if (IsLoading) return;

        if (!_dataSync.IsEnabled)
        {
            StatusText = "未配置数据服务地址（设置页 → 数据服务地址），无法同步持仓数据";
            return;
        }

        IsLoading = true;
        StatusText = $"正在同步 {exchangeName} {SelectedDate:yyyy-MM-dd} 数据...";
        try
        {
            var date = DateOnly.FromDateTime(SelectedDate);
            var result = await _dataSync.SyncHoldingAsync(date, date);
            if (result.Success)
            {
                StatusText = $"{result.Message}，正在刷新视图...";
                // The refresh sets IsLoading itself and clears it when it finishes. The finally
                // block below clears it again after the refresh returns.
                await RefreshDataAsync();
            }
            else
            {
                StatusText = $"同步失败: {result.Message}";
            }
        }
        catch (Exception ex) { StatusText = "同步异常: " + ex.Message; }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Type 0 fills the volume list, type 1 the long list and type 2 the short list, each sorted by
    /// RankNo. The net list is built from the long and short rows. Each list is scaled on its own
    /// by ApplyFillRatios.
    /// </summary>
    private void PopulateCards(List<CffexRankingEntry> data, Dictionary<(string ShortName, int DataTypeId), long>? prevDataMap = null)
    {
        var volumeRankings = data.Where(e => e.DataTypeId == 0).OrderBy(e => e.RankNo).ToList();
        var longPositionRankings = data.Where(e => e.DataTypeId == 1).OrderBy(e => e.RankNo).ToList();
        var shortPositionRankings = data.Where(e => e.DataTypeId == 2).OrderBy(e => e.RankNo).ToList();

        VolumeRankings.Clear();
        foreach (var e in volumeRankings)
        {
            var varVol = ComputeVarVolume(e, prevDataMap);
            VolumeRankings.Add(new BrokerRankRow { RankNo = e.RankNo, ShortName = e.ShortName, Volume = e.Volume, VarVolume = varVol });
        }
        ApplyFillRatios(VolumeRankings);
        LongPositionRankings.Clear();
        foreach (var e in longPositionRankings)
        {
            var varVol = ComputeVarVolume(e, prevDataMap);
            LongPositionRankings.Add(new BrokerRankRow { RankNo = e.RankNo, ShortName = e.ShortName, Volume = e.Volume, VarVolume = varVol });
        }
        ApplyFillRatios(LongPositionRankings);
        ShortPositionRankings.Clear();
        foreach (var e in shortPositionRankings)
        {
            var varVol = ComputeVarVolume(e, prevDataMap);
            ShortPositionRankings.Add(new BrokerRankRow { RankNo = e.RankNo, ShortName = e.ShortName, Volume = e.Volume, VarVolume = varVol });
        }
        ApplyFillRatios(ShortPositionRankings);

        // 净持仓 = 多单持仓量 - 空单持仓量（匹配会员名）
        var brokerNames = new Dictionary<string, (long longVol, long longPrev, long shortVol, long shortPrev)>();
        foreach (var e in longPositionRankings)
        {
            if (!brokerNames.ContainsKey(e.ShortName))
                brokerNames[e.ShortName] = (0, 0, 0, 0);
            var cur = brokerNames[e.ShortName];
            // Unlike ComputeVarVolume, a missing previous value counts as 0 here. A broker absent
            // from the earlier day shows its whole net as the change.
            var prevLong = prevDataMap?.GetValueOrDefault((e.ShortName, e.DataTypeId)) ?? 0L;
            brokerNames[e.ShortName] = (cur.longVol + e.Volume, cur.longPrev + prevLong, cur.shortVol, cur.shortPrev);
        }
        foreach (var e in shortPositionRankings)
        {
            if (!brokerNames.ContainsKey(e.ShortName))
                brokerNames[e.ShortName] = (0, 0, 0, 0);
            var cur = brokerNames[e.ShortName];
            var prevShort = prevDataMap?.GetValueOrDefault((e.ShortName, e.DataTypeId)) ?? 0L;
            brokerNames[e.ShortName] = (cur.longVol, cur.longPrev, cur.shortVol + e.Volume, cur.shortPrev + prevShort);
        }
        // Sorted by absolute net, so large net-short brokers rank among large net-long ones.
        // Example: long 5000 (previous 4000) and short 2000 (previous 2500) give net 3000,
        // previous net 1500 and change 1500.
        var net = brokerNames.Select(kv => (Name: kv.Key, Net: kv.Value.longVol - kv.Value.shortVol, NetPrev: kv.Value.longPrev - kv.Value.shortPrev)).OrderByDescending(x => Math.Abs(x.Net)).ToList();
        NetPositionRankings.Clear();
        var netRank = 1;
        foreach (var (name, netVal, netPrev) in net)
        {
            // Ranks are numbered from 1 after the sort and do not come from the exchange RankNo.
            NetPositionRankings.Add(new BrokerRankRow { RankNo = netRank++, ShortName = name, Volume = netVal, VarVolume = netVal - netPrev });
        }
        ApplyFillRatios(NetPositionRankings);
    }

    /// <summary>
    /// 从筛选标签 "VZ-苎麻" 中提取品种代码 "VZ"，标签无 "-" 时原样返回。
    /// </summary>
    private static string GetProductCode(string? displayLabel)
    {
        if (string.IsNullOrEmpty(displayLabel)) return "";
        var idx = displayLabel.IndexOf('-');
        // The code is kept only when the dash is past the first character. A label that starts
        // with '-' or has no dash comes back whole.
        return idx > 0 ? displayLabel[..idx] : displayLabel;
    }

    /// <summary>
    /// 用 prevDataMap 中的真实前一日持仓算今日净增减。
    /// prevDataMap 由 RefreshDataAsync 的前一交易日查询预填充；
    /// 没有前值时回退 entry.VarVolume。
    /// </summary>
    private static long ComputeVarVolume(CffexRankingEntry entry,
        Dictionary<(string ShortName, int DataTypeId), long>? prevDataMap)
    {
        if (prevDataMap == null) return entry.VarVolume;
        var key = (entry.ShortName, entry.DataTypeId);
        if (prevDataMap.TryGetValue(key, out var prev))
            return entry.Volume - prev;
        return entry.VarVolume;
    }

    /// <summary>
    /// Ratios are measured against the largest VolumeAbs in the same list. For max 8000, a row with
    /// VolumeAbs 2000 gets 0.25, and a change of -1000 gets 0.125. The change ratios use the volume
    /// max, not their own, so they can exceed 1.
    /// </summary>
    private static void ApplyFillRatios(ObservableCollection<BrokerRankRow> rows)
    {
        if (rows.Count == 0) return;
        var maxVol = rows.Max(r => r.VolumeAbs);
        // An empty list or a max of zero or less leaves every ratio at its current value.
        if (maxVol <= 0) return;
        var max = (double)maxVol;
        foreach (var row in rows)
        {
            row.VolumeFillRatio        = row.VolumeAbs / max;
            row.VarVolumeFillRatio     = Math.Abs(row.VarVolume) / max;
            row.VarVolumeRightFillRatio = Math.Abs(row.VarVolume) / max;
        }
    }

    /// <summary>
    /// 计算品种综合分析：主力会员识别 + 多空对比 + 分歧等级
    /// </summary>
    private static AnalysisResult ComputeProductAnalysis(List<CffexRankingEntry> allData, string productId)
    {
        // This uses every instrument of the product, not only the selected one, so one broker's
        // holdings are summed across contracts.
        var longData = allData.Where(e => e.DataTypeId == 1).ToList();
        var shortData = allData.Where(e => e.DataTypeId == 2).ToList();

        // 按会员聚合持仓量（合并多单持仓 + 空单持仓）
        var brokerNames = new Dictionary<string, (long longVol, long shortVol)>();
        foreach (var e in longData)
        {
            if (!brokerNames.ContainsKey(e.ShortName))
                brokerNames[e.ShortName] = (0, 0);
            var cur = brokerNames[e.ShortName];
            brokerNames[e.ShortName] = (cur.longVol + e.Volume, cur.shortVol);
        }
        foreach (var e in shortData)
        {
            if (!brokerNames.ContainsKey(e.ShortName))
                brokerNames[e.ShortName] = (0, 0);
            var cur = brokerNames[e.ShortName];
            brokerNames[e.ShortName] = (cur.longVol, cur.shortVol + e.Volume);
        }

        // No long or short rows gives the empty result, and HasAnalysisResult goes false.
        if (brokerNames.Count == 0) return AnalysisResult.Empty;

        var net = brokerNames.Select(kv => (
            Name: kv.Key, Long: kv.Value.longVol, Short: kv.Value.shortVol,
            Net: kv.Value.longVol - kv.Value.shortVol)).OrderByDescending(x => Math.Abs(x.Net)).ToList();

        // Brokers with a net of exactly zero fall into neither list. Short leaders sort by most
        // negative net first.
        var longMains = net.Where(x => x.Net > 0).OrderByDescending(x => x.Net).Take(5).ToList();
        var shortMains = net.Where(x => x.Net < 0).OrderBy(x => x.Net).Take(5).ToList();

        var sbLong = new System.Text.StringBuilder();
        sbLong.AppendLine($"📈 {productId} 多头主力 Top{Math.Min(longMains.Count, 5)}");
        foreach (var (name, lv, sv, nv) in longMains)
        {
            // This is the long share of the broker's own holdings. Long 6000 and short 2000 give
            // 75.0%.
            var pct = (double)lv / (lv + sv) * 100;
            sbLong.AppendLine($"  {name,-10} 多:{lv,10:N0} 空:{sv,10:N0}  净多:{nv,10:N0} ({pct:F1}%)");
        }

        var sbShort = new System.Text.StringBuilder();
        sbShort.AppendLine($"📉 {productId} 空头主力 Top{Math.Min(shortMains.Count, 5)}");
        foreach (var (name, lv, sv, nv) in shortMains)
        {
            var pct = (double)sv / (lv + sv) * 100;
            sbShort.AppendLine($"  {name,-10} 多:{lv,10:N0} 空:{sv,10:N0}  净空:{Math.Abs(nv),10:N0} ({pct:F1}%)");
        }

        // 多空力量对比
        var longTotal = net.Sum(x => x.Long);
        var shortTotal = net.Sum(x => x.Short);
        // With zero total holdings, the long share is shown as 0 and the short share as 100.
        var longPct = longTotal + shortTotal > 0 ? (double)longTotal / (longTotal + shortTotal) * 100 : 0;

        var sbSummary = new System.Text.StringBuilder();
        sbSummary.AppendLine($"📊 {productId} 多空力量对比");
        sbSummary.AppendLine($"  多方总持仓: {longTotal,14:N0} 手");
        sbSummary.AppendLine($"  空方总持仓: {shortTotal,14:N0} 手");
        sbSummary.AppendLine($"  净持仓: {longTotal - shortTotal,16:N0} 手");
        sbSummary.AppendLine($"  多头占比: {longPct,12:F1}%  空头占比: {100 - longPct,12:F1}%");

        var netLong = longMains.Sum(x => x.Net);
        var netShort = shortMains.Sum(x => Math.Abs(x.Net));
        string disagreement;
        // If every broker nets to zero, both lists are empty and the result is "无数据", but
        // HasResult is still true.
        if (longMains.Count == 0 && shortMains.Count == 0)
            disagreement = "无数据";
        else if (longMains.Count == 0)
            disagreement = "⚠️ 完全空头主导";
        else if (shortMains.Count == 0)
            disagreement = "⚠️ 完全多头主导";
        else
        {
            // Only the top-five net totals count here. Net long 9000 against net short 3000 gives
            // 75, which is above 70 and so long-dominant. Anything from 30 to 70 counts as
            // disagreement.
            var ratio = (double)netLong / (netLong + netShort) * 100;
            disagreement = ratio > 70 ? $"🟢 多头主导 ({ratio:F0}%)"
                         : ratio < 30 ? $"🔴 空头主导 ({100 - ratio:F0}%)"
                         : $"🟡 多空分歧 ({ratio:F0}% / {100 - ratio:F0}%)";
        }

        return new AnalysisResult
        {
            LongText = sbLong.ToString(),
            ShortText = sbShort.ToString(),
            SummaryText = sbSummary.ToString(),
            Disagreement = disagreement,
            HasResult = true
        };
    }
}
