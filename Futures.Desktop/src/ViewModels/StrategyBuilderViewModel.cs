/*
 * Drives an option strategy builder screen. The user picks an option product and contract month,
 * which loads a strike-by-strike option chain with live or daily-close quotes, then adds call, put
 * or futures legs by hand or from a preset. Each change to the legs, the time slider, the
 * volatility multiplier or the price-range slider rebuilds the P&L chart (model curve, expiry
 * curve, break-even markers, axes) and the price × time heat map from scratch through
 * OptionPricingService. Leg prices are refreshed after each add, on demand, and every 30 seconds
 * by a timer whose work runs on the WPF dispatcher. Strategies are saved, loaded and deleted
 * through ISavedStrategyService, and a whole strategy can be sent as per-leg orders through
 * IBrokerService after a confirmation dialog; _loadedStrategyId links the legs on screen to a
 * saved record, with 0 meaning a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using Futures.Core.Services;
using Futures.Module.Shared.Models;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using Prism.Commands;
using Prism.Mvvm;
using SkiaSharp;

namespace Futures.Desktop.ViewModels
{
    public class StrategyBuilderViewModel : BindableBase, IDisposable
    {
        /// <summary>
        /// A single static logger, shared by every instance of this view model.
        /// </summary>
        private static readonly ILogger _logger = LogManager.CreateLogger("StrategyBuilder");

        // Services
        private readonly IFuturesDataService _dataService;
        private readonly IProductParamService _productParamService;
        private readonly IGreekExposureService _greekService;

        // Real-time refresh timer
        private System.Threading.Timer? _realTimeTimer;

        // Cached trading days for X-axis
        private List<DateTime> _tradingDays = new();

        // Unique ID of the saved strategy being edited (0 = new/not saved yet)
        private int _loadedStrategyId;

        // Suppress preset application when loading a saved strategy (it already has its own legs)
        private bool _suppressPreset;

        // Selected product (strategies are typically built on a single product)
        private ProductDisplayItem? _selectedProduct;
        /// <summary>
        /// Rows are built in ascending strike order by LoadUnderlyingData, and ApplyPreset relies
        /// on that order when it offsets from the at-the-money row by index.
        /// </summary>
        public ObservableCollection<Futures.Core.Models.OptionChainRow> OptionChain { get; } = [];
        /// <summary>
        /// Legs added here get their PropertyChanged handler attached by the CollectionChanged
        /// handler wired in the constructor, and lose it when removed.
        /// </summary>
        public ObservableCollection<StrategyLeg> StrategyLegs { get; } = [];
        /// <summary>
        /// Holds the model-curve samples of the latest chart rebuild, in the order
        /// OptionPricingService returned them.
        /// </summary>
        public ObservableCollection<StrategyPnLPoint> PnLDataPoints { get; } = [];
        public ObservableCollection<StrategyPreset> StrategyPresets { get; } = [];
        public ObservableCollection<ProductDisplayItem> Products { get; } = [];
        /// <summary>
        /// Filled per product by LoadContractMonthsAsync or LoadSavedStrategy; each entry is also
        /// the key later passed as the underlying to the product/month option query.
        /// </summary>
        public ObservableCollection<string> ContractMonths { get; } = [];

        /// <summary>当前选中的交易所 ID（从选中的 Product 派生）</summary>
        public string SelectedExchangeId => SelectedProduct?.ExchangeId ?? "";

        /// <summary>
        /// Changing the product drops the old months and chain and starts loading the new product's
        /// months without awaiting them; legs already on the panel are kept as they are.
        /// </summary>
        public ProductDisplayItem? SelectedProduct
        {
            get => _selectedProduct;
            set
            {
                if (SetProperty(ref _selectedProduct, value))
                {
                    RaisePropertyChanged(nameof(SelectedExchangeId));  // Also update derived property
                    ContractMonths.Clear();
                    OptionChain.Clear();
                    StatusText = value != null ? $"已选品种：{value.DisplayName}" : "请选择品种";
                    // Fire-and-forget: LoadContractMonthsAsync logs its own failures and reports
                    // them in StatusText.
                    _ = LoadContractMonthsAsync();
                }
            }
        }

        private string? _selectedContractMonth;
        /// <summary>
        /// Only a non-empty month triggers a load; the month string is copied into
        /// SelectedUnderlying, which is what LoadUnderlyingData and FindOptionContractAsync read as
        /// the month filter.
        /// </summary>
        public string? SelectedContractMonth
        {
            get => _selectedContractMonth;
            set
            {
                if (SetProperty(ref _selectedContractMonth, value) && !string.IsNullOrEmpty(value))
                {
                    SelectedUnderlying = value;
                    _ = LoadUnderlyingData();
                }
            }
        }

        private StrategyPreset? _selectedPreset;
        /// <summary>
        /// Every change calls ApplyPreset, but it replaces the legs only when a preset, a positive
        /// underlying price and a loaded chain are all present; setting null leaves the legs
        /// untouched.
        /// </summary>
        public StrategyPreset? SelectedPreset
        {
            get => _selectedPreset;
            set
            {
                if (SetProperty(ref _selectedPreset, value))
                {
                    ApplyPreset();
                }
            }
        }

        private string? _selectedUnderlying;
        /// <summary>
        /// Set from SelectedContractMonth or LoadSavedStrategy; it carries the contract month, not
        /// a futures symbol.
        /// </summary>
        public string? SelectedUnderlying
        {
            get => _selectedUnderlying;
            set => SetProperty(ref _selectedUnderlying, value);
        }

        private Futures.Core.Models.OptionChainRow? _selectedChainRow;
        public Futures.Core.Models.OptionChainRow? SelectedChainRow
        {
            get => _selectedChainRow;
            set => SetProperty(ref _selectedChainRow, value);
        }

        // Saved strategies persistence
        private readonly ISavedStrategyService _savedStrategyService;
        private readonly IBrokerService _brokerService;
        public ObservableCollection<SavedStrategySummary> SavedStrategies { get; } = [];

        // Name auto-generation: when legs change, sync the name unless the user has manually edited it
        private bool _nameManuallyEdited;
        /// <summary>
        /// True only while AutoGenerateName writes SavedStrategyName, so the setter can tell its
        /// own writes apart from the user's typing.
        /// </summary>
        private bool _isAutoNaming;

        private string? _savedStrategyName;
        /// <summary>
        /// Save and Order are enabled only with a non-blank name and at least one leg, so both
        /// commands are re-queried on each name change.
        /// </summary>
        public string? SavedStrategyName
        {
            get => _savedStrategyName;
            set
            {
                if (SetProperty(ref _savedStrategyName, value))
                {
                    // Only mark as manually edited when the user changes it (not during auto-naming)
                    if (!_isAutoNaming)
                        _nameManuallyEdited = true;
                    SaveStrategyCommand.RaiseCanExecuteChanged();
                    OrderStrategyCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private SavedStrategySummary? _selectedSavedStrategy;
        /// <summary>
        /// Load and Delete act on this summary, so their enabled state follows whether one is
        /// selected.
        /// </summary>
        public SavedStrategySummary? SelectedSavedStrategy
        {
            get => _selectedSavedStrategy;
            set
            {
                if (SetProperty(ref _selectedSavedStrategy, value))
                {
                    LoadSavedStrategyCommand.RaiseCanExecuteChanged();
                    DeleteSavedStrategyCommand.RaiseCanExecuteChanged();
                }
            }
        }
        // Strategy analytics
        private decimal _underlyingPrice;
        /// <summary>
        /// Zero means no futures price was found; AddLeg, AddFuturesLeg, ApplyPreset, the chart and
        /// the heat map all treat a non-positive value as nothing to work with.
        /// </summary>
        public decimal UnderlyingPrice
        {
            get => _underlyingPrice;
            set => SetProperty(ref _underlyingPrice, value);
        }

        /// <summary>标的期货合约（如 rb2610）</summary>
        private string _underlyingSymbol = "";
        /// <summary>
        /// Empty when no unexpired futures contract matched the product; AddFuturesLeg refuses to
        /// add a leg in that case, and futures legs use this symbol for their price refresh.
        /// </summary>
        public string UnderlyingFuturesSymbol
        {
            get => _underlyingSymbol;
            set => SetProperty(ref _underlyingSymbol, value);
        }
        private StrategyMetrics? _metrics;
        /// <summary>
        /// Null whenever the chart is cleared because there are no legs or no underlying price.
        /// </summary>
        public StrategyMetrics? Metrics
        {
            get => _metrics;
            set => SetProperty(ref _metrics, value);
        }

        // Chart data
        public ISeries[] ChartSeries { get; set; } = [];
        /// <summary>
        /// ChartSeries and both axis arrays are replaced as whole arrays by UpdatePnLChart, which
        /// raises their change notifications itself since these auto-properties do not notify.
        /// </summary>
        public Axis[] XAxes { get; set; } = [];
        public Axis[] YAxes { get; set; } = [];

        // ═══════════════════════════════════════════════════════
        // 精确时间滑块 + 波幅倍数滑块
        //
        // 数据模型（双口径）：
        //   · 到期口径  ：持仓到期盈亏
        //   · 模型口径  ：目标时点下的理论P&L
        // ═══════════════════════════════════════════════════════

        // ---- 时间滑块（0=当前 100=到期，可自由拖动）-----
        private int _timeElapsedPct;
        /// <summary>
        /// 0 values the legs at the current time and 100 at the nearest leg expiry; each change
        /// relabels the slider and rebuilds the chart, which also rebuilds the heat map.
        /// </summary>
        public int TimeElapsedPct
        {
            get => _timeElapsedPct;
            set
            {
                if (SetProperty(ref _timeElapsedPct, value))
                {
                    RaisePropertyChanged(nameof(TimeElapsedText));
                    UpdatePnLChart();
                }
            }
        }
        /// <summary>
        /// Between the ends the remaining days are rounded and never shown below 1: with the
        /// nearest expiry 40 days away, 25% gives 30 days. With no dated leg, RemainingDaysForPct
        /// returns 30 for any position, so every middle position reads 30 days.
        /// </summary>
        public string TimeElapsedText
        {
            get
            {
                var remaining = RemainingDaysForPct(TimeElapsedPct);
                if (TimeElapsedPct >= 100) return $"到期";
                if (TimeElapsedPct <= 0) return $"当前";
                return $"剩余 {Math.Max((int)Math.Round(remaining), 1)} 天";
            }
        }

        // ---- 波幅倍数滑块（100=1.0x，越往右波幅越大）-----
        private int _ivMultiplePct;
        /// <summary>
        /// 100 means the base IV unchanged; each change updates the three dependent texts, the
        /// reset command's state and the chart.
        /// </summary>
        public int IvMultiplePct
        {
            get => _ivMultiplePct;
            set
            {
                if (SetProperty(ref _ivMultiplePct, value))
                {
                    RaisePropertyChanged(nameof(IvMultipleText));
                    RaisePropertyChanged(nameof(BaseIvText));
                    RaisePropertyChanged(nameof(IsIvAdjusted));
                    ResetIvCommand.RaiseCanExecuteChanged();
                    UpdatePnLChart();
                }
            }
        }
        /// <summary>
        /// The multiplier is the slider value over 100: 150 shows 1.5x, and from 1000 up the
        /// decimal is dropped, so 1200 shows 12x.
        /// </summary>
        public string IvMultipleText
        {
            get { var m = EffectiveSigmaMultiplier; return m >= 10 ? $"{m:F0}x" : $"{m:F1}x"; }
        }

        private double EffectiveSigmaMultiplier => _ivMultiplePct / 100.0;
        /// <summary>
        /// Volatility handed to the pricing model: with a base IV of 0.2 and the slider at 150,
        /// sigma is 0.3 and BaseIvText shows 30.0%.
        /// </summary>
        private double EffectiveSigma => BaseIv * EffectiveSigmaMultiplier;

        // ---- 隐含波动率校准 ----
        private double _baseIv;
        /// <summary>
        /// Written only by RecalcBaseIv, which the chart rebuild runs first; it stays 0 until the
        /// first rebuild with legs and a positive underlying price.
        /// </summary>
        public double BaseIv => _baseIv;
        public string BaseIvText => $"隐波 {EffectiveSigma * 100:F1}%";
        /// <summary>
        /// Values within 1 of 100 count as unadjusted, so 99 and 101 leave the reset command
        /// disabled.
        /// </summary>
        public bool IsIvAdjusted => Math.Abs(_ivMultiplePct - 100) > 1;
        /// <summary>
        /// Goes through the property, not the field, so the texts, the command state and the chart
        /// all update with the reset.
        /// </summary>
        private void ResetIvMultiple()
        {
            IvMultiplePct = 100;
        }

        /// <summary>
        /// Derives a base IV for the strategy as the mean of per-leg IVs, each taken from the chain
        /// when plausible, otherwise solved from the leg's price; when nothing usable is found it
        /// uses 20% so the model curve never runs with zero volatility.
        /// </summary>
        private void RecalcBaseIv()
        {
            // On an exception the previous base IV is kept and no change is raised for it.
            try
            {
                // Futures legs are marked 'F' and carry no volatility, so only option legs take
                // part.
                var optLegs = StrategyLegs.Where(l => l.OptionType != 'F').ToList();
                // With no option legs, or below with no underlying price, the base falls back to
                // 20% and is announced at once.
                if (optLegs.Count == 0) { _baseIv = 0.2; RaisePropertyChanged(nameof(BaseIv)); RaisePropertyChanged(nameof(BaseIvText)); return; }

                double S = (double)UnderlyingPrice;
                if (S <= 0) { _baseIv = 0.2; RaisePropertyChanged(nameof(BaseIv)); RaisePropertyChanged(nameof(BaseIvText)); return; }

                var now = DateTime.Now;
                var ivList = new List<double>();

                foreach (var leg in optLegs)
                {
                    // 1) 直接从期权链中匹配 IV
                    var fromChain = FindChainIv(leg);
                    // A chain IV outside 0.01..3.0 is treated as unusable and the leg falls
                    // through to solving from its price.
                    if (fromChain.HasValue && fromChain.Value > 0.01 && fromChain.Value < 3.0)
                    {
                        ivList.Add(fromChain.Value);
                    }
                    else
                    {
                        // 2) 链中无 IV → 尝试牛顿法反推（牛顿法在深度 OTM 可能失败）
                        double? price = leg.CurrentPrice > 0 ? leg.CurrentPrice : leg.EntryPrice;
                        if (price <= 0) continue;

                        var expiry = ResolveLegExpiry(leg);
                        if (expiry == null) continue;

                        // T is years to expiry on a 365-day basis; legs within 0.05 years, about
                        // 18 days, are skipped, so 10 days to expiry gives T ≈ 0.027 and no IV
                        // from this leg.
                        double T = Math.Max((expiry.Value - now).TotalDays / 365.0, 0.01);
                        if (T <= 0.05) continue;

                        string opType = leg.OptionType == 'C' ? "c" : "p";
                        var iv = OptionPricingService.ImpliedVolatility(price.Value, S, (double)leg.StrikePrice, T, 0.02, opType);
                        // Solved IVs go through the same 0.01..3.0 plausibility window as chain
                        // IVs.
                        if (iv.HasValue && iv.Value > 0.01 && iv.Value < 3.0)
                            ivList.Add(iv.Value);
                    }
                }

                if (ivList.Count > 0)
                {
                    // The mean of accepted IVs is clamped to 5%..150%: 0.18 and 0.22 average to
                    // 0.20, while a lone 1.8 becomes 1.5.
                    _baseIv = Math.Clamp(ivList.Average(), 0.05, 1.5);
                }
                else
                {
                    // 所有方法都失败 → 用 20% 默认值而非悄悄为 0（避免 P&L 变为 0）
                    _baseIv = 0.2;
                }

                RaisePropertyChanged(nameof(BaseIv));
                RaisePropertyChanged(nameof(BaseIvText));
            }
            catch (Exception ex) { _logger.LogWarning(ex, $"RecalcBaseIv error: {ex.Message}"); }
        }

        /// <summary>从期权链中按代码匹配腿的 IV（即时反应链中实时数据）。</summary>
        private double? FindChainIv(StrategyLeg leg)
        {
            // A leg without a symbol cannot be matched to a row.
            if (string.IsNullOrEmpty(leg.Symbol)) return null;
            try
            {
                // Symbols match case-insensitively against either side of a row; the leg's own
                // option type then picks the call or put IV of that row.
                var chainRow = OptionChain.FirstOrDefault(r =>
                    (r.CallSymbol != null && string.Equals(r.CallSymbol, leg.Symbol, StringComparison.OrdinalIgnoreCase)) ||
                    (r.PutSymbol != null && string.Equals(r.PutSymbol, leg.Symbol, StringComparison.OrdinalIgnoreCase)));
                if (chainRow == null) return null;

                var iv = leg.OptionType == 'C' ? chainRow.CallIV : chainRow.PutIV;
                // Rows filled from the daily-close fallback carry no IV, which sends RecalcBaseIv
                // to the price-based solve.
                return iv != null ? (double)iv.Value : (double?)null;
            }
            catch { return null; }
        }
        /// <summary>
        /// Uses the leg's stored expiry when present; otherwise it reads the first four consecutive
        /// digits of the symbol as yymm and takes the last day of that month as expiry.
        /// </summary>
        private static DateTime? ResolveLegExpiry(StrategyLeg leg)
        {
            var expiry = leg.ExpiryDate;
            if (expiry != null) return leg.ExpiryDate;
            try
            {
                // A null symbol makes Regex.Match throw, and the empty catch below turns that into
                // null.
                var match = Regex.Match(leg.Symbol, @"(\d{4})");
                if (match.Success)
                {
                    int yymm = int.Parse(match.Groups[1].Value);
                    // Digits 2610 give year 2000 + 26 = 2026 and month 10; a value such as 2613
                    // has month 13 and yields null.
                    int year = 2000 + yymm / 100, month = yymm % 100;
                    if (month >= 1 && month <= 12)
                    {
                        // Stepping to the first of the next month and back one day gives the
                        // month's last day without knowing its length.
                        var raw = new DateTime(year, month, 1); raw = raw.AddMonths(1); expiry = raw.AddDays(-1);
                        return expiry;
                    }
                }
            }
            catch { }
            return null;
        }

        // ========== 盈亏平衡点 ==========
        public List<StrategyPnLPoint> BreakEvenPoints { get; } = new();
        /// <summary>
        /// Break-evens of the model curve at the slider's target time, replaced on each chart
        /// rebuild and shown by BreakEvenText.
        /// </summary>
        private List<double> _breakEvens = new();

        // 到期破平衡（当前时点无破平衡而到期有时点亮，供前端独立显示参考到期破平衡）
        private bool _hasExpiryOnlyBreakEvens;
        /// <summary>
        /// Filled only when the model curve has no break-even but the expiry curve has some;
        /// otherwise an empty list.
        /// </summary>
        private List<double> _expiryBreakEvens = new();

        // 盈亏热力表（行类型 PnLHeatRow，其 PnLs/PnLColors 被 XAML 通过索引器访问）
        public ObservableCollection<PnLHeatRow> PnLHeatRows { get; } = [];

        /// <summary>热力图表头文本数组。前端通过 index 绑定每个时间点列头。可响应属性通知变更。</summary>
        private string[]? _heatHeaders;
        /// <summary>
        /// Before the first heat-map build the backing array is null, and the getter hands that out
        /// as it is.
        /// </summary>
        public string[] HeatHeaders
        {
            get => _heatHeaders!;
            // Besides the property itself, each indexed name HeatHeaders[i] is raised so bindings
            // to single column headers refresh; a null value becomes an array of empty headers as
            // wide as the heat map.
            private set { _heatHeaders = value ?? new string[HeatTimePoints]; RaisePropertyChanged(nameof(HeatHeaders)); for (int i = 0; i < _heatHeaders.Length; i++) RaisePropertyChanged($"HeatHeaders[{i}]"); }
        }

        // 波动区间滑块（10=±10%，越往右越大）-----
        private int _heatRangePct;
        /// <summary>
        /// The same percentage sets the price range sampled by the chart and the price rows of the
        /// heat map.
        /// </summary>
        public int HeatRangePct
        {
            get => _heatRangePct;
            set
            {
                if (SetProperty(ref _heatRangePct, value))
                {
                    RaisePropertyChanged(nameof(HeatRangeText));
                    UpdatePnLChart(); // 重新生成曲线/热力图
                    UpdatePnLHeatMap();
                }
            }
        }
        public string HeatRangeText => $"±{HeatRangePct}%";

        // 热力图总列数 = 5 天 × 2（每天：前 9:00 + 后 15:00）
        private const int HeatTimePoints = 10;
        /// <summary>
        /// Fifteen rows spread evenly over the ± range, so the step between rows is the range width
        /// divided by 14.
        /// </summary>
        private const int HeatPriceRows = 15;

        /// <summary>
        /// Prefers break-evens at the current slider time, then expiry break-evens marked as
        /// reference, then a message that the range has none; values show with two decimals joined
        /// by " / ".
        /// </summary>
        public string BreakEvenText
        {
            get
            {
                if (_breakEvens.Count > 0)
                    return string.Join(" / ", _breakEvens.Select(b => $"{b:F2}"));
                // 当前时点无破平衡但到期有 → 显示到期平衡点供参考
                if (_hasExpiryOnlyBreakEvens && _expiryBreakEvens.Count > 0)
                    return "到期参考: " + string.Join(" / ", _expiryBreakEvens.Select(b => $"{b:F2}"));
                return "当前区间无平衡点";
            }
        }

        // 进度 → 目标日期映射（当前~到期）
        private DateTime TargetDateForPct()
        {
            // Maps the time slider to a date between now and the nearest leg expiry: 20 days to
            // expiry at 50% gives now plus 10 days. With no dated leg, or an expiry already
            // passed, the target is now, so the model curve values the legs at the current time.
            var now = DateTime.Now;
            var legs = StrategyLegs.Where(l => l.ExpiryDate != null).ToList();
            if (legs.Count == 0) return now;
            var nearestExpiry = legs.MinBy(l => l.ExpiryDate)?.ExpiryDate;
            if (nearestExpiry == null || nearestExpiry <= now) return now;
            // The span is at least one day, so an expiry a few hours away is still spread over a
            // full day of slider travel.
            double maxDays = Math.Max((nearestExpiry.Value - now).TotalDays, 1);
            double days = maxDays * (double)TimeElapsedPct / 100;
            return now.AddDays(Math.Min(days, maxDays));
        }

        /// <summary>
        /// Counts down from the nearest leg expiry as span × (100 − pct) / 100, never negative: a
        /// 40-day span at 75% leaves 10 days. With no dated leg it returns 30 for every pct.
        /// </summary>
        private double RemainingDaysForPct(int pct)
        {
            var now = DateTime.Now;
            var expiry = StrategyLegs.Where(l => l.ExpiryDate != null).MinBy(l => l.ExpiryDate)?.ExpiryDate;
            if (expiry == null) return 30;
            double maxDays = Math.Max((expiry.Value - now).TotalDays, 1);
            return Math.Max(maxDays * (100 - pct) / 100.0, 0);
        }

        // ---- 总盈亏显示（钉在面板顶部的对象）----
        private decimal _totalPnL;
        /// <summary>
        /// Set only by UpdateTotalPnL, which also raises the display text and color that derive
        /// from it.
        /// </summary>
        public decimal TotalPnL
        {
            get => _totalPnL;
            set => SetProperty(ref _totalPnL, value);
        }

        /// <summary>
        /// Rounds to whole units and prefixes "+" for zero or profit, while a loss brings its own
        /// minus sign: 1234.6 shows +1235 and -80.2 shows -80.
        /// </summary>
        public string TotalPnLDisplay
        {
            get
            {
                var prefix = TotalPnL >= 0 ? "+" : "";
                return $"{prefix}{TotalPnL:F0}";
            }
        }

        /// <summary>
        /// One color string for zero or profit, another for a loss; UpdateTotalPnL raises it since
        /// this getter has no notification of its own.
        /// </summary>
        public string TotalPnLColor => TotalPnL >= 0 ? "#4CAF50" : "#F44336";

        // Real-time price refresh state
        private bool _isRefreshing;
        /// <summary>
        /// Doubles as the guard of RefreshRealTimePrices: a second call while one refresh is
        /// running returns at once.
        /// </summary>
        public bool IsRefreshing
        {
            get => _isRefreshing;
            set => SetProperty(ref _isRefreshing, value);
        }

        /// <summary>
        /// Raised by RefreshRealTimePrices around each refresh, since this getter does not notify
        /// by itself.
        /// </summary>
        public string RefreshButtonText => IsRefreshing ? "刷新中..." : "刷新实时价";

        // Status
        private string _statusText = "";
        /// <summary>
        /// Shared status line; almost every operation, including each chart rebuild, overwrites it.
        /// </summary>
        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value);
        }

        // Command bindings
        public DelegateCommand LoadUnderlyingCommand { get; }
        public DelegateCommand ClearLegsCommand { get; }
        public DelegateCommand RefreshRealTimeCommand { get; }
        /// <summary>
        /// These four commands pass the bound chain row to AddLeg together with the side and
        /// direction.
        /// </summary>
        public DelegateCommand<Futures.Core.Models.OptionChainRow> AddCallLegCommand { get; }
        public DelegateCommand<Futures.Core.Models.OptionChainRow> AddPutLegCommand { get; }
        public DelegateCommand<Futures.Core.Models.OptionChainRow> AddCallSellLegCommand { get; }
        public DelegateCommand<Futures.Core.Models.OptionChainRow> AddPutSellLegCommand { get; }
        public DelegateCommand AddFuturesBuyLegCommand { get; }
        public DelegateCommand AddFuturesSellLegCommand { get; }
        public DelegateCommand<StrategyLeg> RemoveLegCommand { get; }

        // ---- 表格操作命令（每个腿的行首按钮）----
        public DelegateCommand<StrategyLeg> IncreaseQuantityCommand { get; }
        public DelegateCommand<StrategyLeg> DecreaseQuantityCommand { get; }
        public DelegateCommand<StrategyLeg> ToggleDirectionCommand { get; }
        public DelegateCommand SaveStrategyCommand { get; }
        public DelegateCommand OrderStrategyCommand { get; }
        public DelegateCommand RegenerateNameCommand { get; }
        public DelegateCommand ResetIvCommand { get; }
        public DelegateCommand LoadSavedStrategyCommand { get; }
        public DelegateCommand DeleteSavedStrategyCommand { get; }

        /// <summary>
        /// Stores the injected services, fills the preset list, wires the commands and the leg
        /// subscription, then starts three loads and the refresh timer without awaiting them, so
        /// the screen fills in as each load completes.
        /// </summary>
        public StrategyBuilderViewModel(
            IFuturesDataService dataService,
            IProductParamService productParamService,
            IGreekExposureService greekService,
            ISavedStrategyService savedStrategyService,
            IBrokerService brokerService)
        {
            _dataService = dataService;
            _productParamService = productParamService;
            _greekService = greekService;
            _savedStrategyService = savedStrategyService;
            _brokerService = brokerService;

            // Sliders start at 1.0x volatility and a ±10% price range.
            _ivMultiplePct = 100;
            _heatRangePct = 10;
            // The preset list is fixed for the life of the view model; LoadUnderlyingData selects
            // its first entry on the first chain load.
            foreach (var preset in OptionPricingService.GetAllPresets())
                StrategyPresets.Add(preset);

            // Async lambdas given to DelegateCommand run without being awaited by anyone, so the
            // methods they call wrap their work in try/catch and report failures themselves.
            LoadUnderlyingCommand = new DelegateCommand(async () => await LoadUnderlyingData());
            ClearLegsCommand = new DelegateCommand(ClearLegs);
            RefreshRealTimeCommand = new DelegateCommand(async () => await RefreshRealTimePrices());
            AddCallLegCommand = new DelegateCommand<Futures.Core.Models.OptionChainRow>(async row => await AddLeg(row!, "C"));
            AddPutLegCommand = new DelegateCommand<Futures.Core.Models.OptionChainRow>(async row => await AddLeg(row!, "P"));
            AddCallSellLegCommand = new DelegateCommand<Futures.Core.Models.OptionChainRow>(async row => await AddLeg(row!, "C", "SELL"));
            AddPutSellLegCommand = new DelegateCommand<Futures.Core.Models.OptionChainRow>(async row => await AddLeg(row!, "P", "SELL"));
            AddFuturesBuyLegCommand = new DelegateCommand(async () => await AddFuturesLeg("BUY"));
            AddFuturesSellLegCommand = new DelegateCommand(async () => await AddFuturesLeg("SELL"));
            RemoveLegCommand = new DelegateCommand<StrategyLeg>(leg => RemoveLeg(leg!));
            IncreaseQuantityCommand = new DelegateCommand<StrategyLeg>(leg => ChangeQuantity(leg!, 1));
            DecreaseQuantityCommand = new DelegateCommand<StrategyLeg>(leg => ChangeQuantity(leg!, -1));
            ToggleDirectionCommand = new DelegateCommand<StrategyLeg>(leg => ToggleLegDirection(leg!));
            // CanExecute requires legs and a non-blank name; SavedStrategyName and
            // NotifyLegsChanged re-query it, and both methods check the same condition again
            // before running.
            SaveStrategyCommand = new DelegateCommand(async () => await SaveStrategy(),
                () => StrategyLegs.Count > 0 && !string.IsNullOrWhiteSpace(SavedStrategyName));
            OrderStrategyCommand = new DelegateCommand(async () => await PlaceStrategyOrderAsync(),
                () => StrategyLegs.Count > 0 && !string.IsNullOrWhiteSpace(SavedStrategyName));
            RegenerateNameCommand = new DelegateCommand(RegenerateName);
            // Reset is enabled only while the multiplier is more than 1 away from 100, and
            // IvMultiplePct re-queries it on each change.
            ResetIvCommand = new DelegateCommand(ResetIvMultiple, () => IsIvAdjusted);
            LoadSavedStrategyCommand = new DelegateCommand(async () => await LoadSavedStrategy(), () => SelectedSavedStrategy != null);
            DeleteSavedStrategyCommand = new DelegateCommand(async () => await DeleteSavedStrategy(), () => SelectedSavedStrategy != null);

            // Each leg added is watched, so editing its entry price, quantity or direction redraws
            // the chart.
            StrategyLegs.CollectionChanged += (_, e) =>
            {
                // Removed items are unsubscribed before added ones are subscribed, so a Replace
                // moves the handler from the old leg to the new one.
                foreach (StrategyLeg leg in e.OldItems ?? Array.Empty<StrategyLeg>()) UnsubscribeLeg(leg);
                foreach (StrategyLeg leg in e.NewItems ?? Array.Empty<StrategyLeg>()) SubscribeLeg(leg);
            };

            // Each load updates its collection on the dispatcher and logs its own failures.
            _ = LoadProductsAsync();
            _ = LoadTradingCalendarAsync();
            _ = LoadSavedStrategiesAsync();

            // First tick and period are both 30 seconds; the callback runs on a thread-pool thread
            // as an async lambda nobody awaits, so AutoRefresh catches everything itself.
            _realTimeTimer = new System.Threading.Timer(async _ => await AutoRefresh(),
                null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        }

        // Timer callback: refreshes live prices of the current strategy legs
        private async Task AutoRefresh()
        {
            // InvokeAsync with an async lambda returns an operation whose result is the inner
            // task; Unwrap makes the await cover the whole refresh rather than only its start, and
            // a missing Application.Current also lands in this catch.
            try
            {
                // Only refresh when there are strategy legs
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    // The leg count is read on the UI thread, where the collection is changed.
                    if (StrategyLegs.Count == 0) return;
                    await RefreshRealTimePrices(quiet: true);
                }).Task.Unwrap();
            }
            catch (Exception ex) { _logger.LogWarning(ex, $"自动刷新价格失败: {ex.Message}"); }
        }

        /// <summary>切换腿方向（BUY ↔ SELL）并更新 P&L。</summary>
        private void ToggleLegDirection(StrategyLeg leg)
        {
            // Any direction other than "BUY", including "SELL", becomes "BUY"; the chart, the
            // total and the name are then refreshed explicitly.
            leg.Direction = leg.Direction == "BUY" ? "SELL" : "BUY";
            UpdatePnLChart();
            UpdateTotalPnL();
            NotifyLegsChanged();
            StatusText = $"{leg.DisplayName} 方向已切换";
        }

        /// <summary>增减腿数量。最小 1，不能低于 1。</summary>
        private void ChangeQuantity(StrategyLeg leg, int delta)
        {
            var newQty = leg.Quantity + delta;
            // At quantity 1 a decrease is ignored with no status message; there is no upper limit.
            if (newQty < 1) return;
            leg.Quantity = newQty;
            UpdatePnLChart();
            UpdateTotalPnL();
            NotifyLegsChanged();
        }

        /// <summary>
        /// Lists products that have options, as (product id, exchange) pairs from the Greek
        /// exposure service, with labels from ProductChineseName; LoadSavedStrategy also awaits it
        /// when the list is still empty.
        /// </summary>
        private async Task LoadProductsAsync()
        {
            try
            {
                // Load unique options products instead of all future products
                var optionProducts = await _greekService.GetOptionProductsAsync();

                // The list is rebuilt on the dispatcher, where bound collections are changed.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Products.Clear();
                    foreach (var (pid, exch) in optionProducts)
                        Products.Add(new ProductDisplayItem
                        {
                            ProductId = pid,
                            DisplayName = ProductChineseName.GetShortDisplayLabel(pid),
                            ExchangeId = exch,
                        });
                    StatusText = $"已加载 {Products.Count} 个期权品种";
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"LoadProducts error: {ex.Message}");
                StatusText = $"加载品种失败: {ex.Message}";
            }
        }

        /// <summary>加载交易日历用于 X 轴显示。当前年 + 下一年。</summary>
        private async Task LoadTradingCalendarAsync()
        {
            // Only days flagged as trading days are kept, as dates without time; the current and
            // next year are merged, de-duplicated and sorted so the heat map can take the next
            // five in order. On failure the list stays as it was and the heat map pads with
            // weekdays.
            try
            {
                var allDays = new List<DateTime>();
                for (int year = DateTime.Now.Year; year <= DateTime.Now.Year + 1; year++)
                {
                    var days = await _dataService.GetTradingDaysAsync(year);
                    allDays.AddRange(days.Where(t => t.IsTradingDay).Select(t => t.TradeDate.Date));
                }
                _tradingDays = allDays.Distinct().OrderBy(d => d).ToList();
                _logger.LogInformation($"交易日历已加载 {_tradingDays.Count} 天");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"加载交易日历失败: {ex.Message}");
            }
        }

        private async Task LoadContractMonthsAsync()
        {
            // 根据选中的产品加载可用的合约月份
            if (SelectedProduct == null) return;
            try
            {
                // Filter contract months by the selected product only
                var months = await _dataService.GetContractMonthsByProductAsync(
                    SelectedExchangeId, SelectedProduct.ProductId);

                // SelectedProduct is read again inside the dispatcher call, so the status names
                // whatever product is selected when the months arrive.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    ContractMonths.Clear();
                    foreach (var m in months)
                        ContractMonths.Add(m);
                    StatusText = $"{SelectedProduct.DisplayName}：共 {months.Count} 个合约月份";
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"LoadContractMonths error: {ex.Message}");
                StatusText = $"加载合约月份失败: {ex.Message}";
            }
        }

        // Strategy leg property-changed subscription (auto-update PnL chart on legs changes)

        /// <summary>订阅腿的属性变更事件（EntryPrice/Quantity/Direction 任一变化触发 P&L 重绘）。</summary>
        private void SubscribeLeg(StrategyLeg leg)
        {
            leg.PropertyChanged += OnLegPropertyChanged;
        }

        private void UnsubscribeLeg(StrategyLeg leg)
        {
            leg.PropertyChanged -= OnLegPropertyChanged;
        }

        /// <summary>
        /// Only entry price, quantity and direction trigger a redraw; CurrentPrice is not listed,
        /// so the refresh loop's per-leg price updates do not each rebuild the chart, which it does
        /// once at the end.
        /// </summary>
        private void OnLegPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is StrategyLeg &&
                e.PropertyName is nameof(StrategyLeg.EntryPrice) or nameof(StrategyLeg.Quantity) or nameof(StrategyLeg.Direction))
            {
                UpdatePnLChart();
                UpdateTotalPnL();
            }
        }

        // Saved strategy persistence
        private async Task LoadSavedStrategiesAsync()
        {
            // Reloads the whole summary list; run after each save, order and delete so the list
            // reflects storage.
            try
            {
                var summaries = await _savedStrategyService.GetAllSummariesAsync();
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    SavedStrategies.Clear();
                    foreach (var s in summaries) SavedStrategies.Add(s);
                });
            }
            catch (Exception ex) { _logger.LogError(ex, $"LoadSavedStrategies error: {ex.Message}"); }
        }

        /// <summary>
        /// Saves a snapshot of the current legs with their entry prices as they are; Id is
        /// _loadedStrategyId, where 0 stands for a strategy not yet saved.
        /// </summary>
        private async Task SaveStrategy()
        {
            if (StrategyLegs.Count == 0 || string.IsNullOrWhiteSpace(SavedStrategyName)) { StatusText = "请输入策略名称且至少有一条策略腿"; return; }
            try
            {
                var saved = new SavedStrategy
                {
                    Id = _loadedStrategyId,
                    Name = SavedStrategyName.Trim(),
                    ExchangeId = SelectedExchangeId,
                    ProductId = SelectedProduct?.ProductId ?? "",
                    ContractMonth = SelectedContractMonth ?? "",
                    UnderlyingPrice = UnderlyingPrice,
                    Legs = StrategyLegs.Select(l => new SavedStrategyLeg
                    {
                        Symbol = l.Symbol, ExchangeId = l.ExchangeId, UnderlyingSymbol = l.UnderlyingSymbol,
                        InstrumentName = l.InstrumentName, OptionType = l.OptionType, StrikePrice = l.StrikePrice,
                        ExpiryDate = l.ExpiryDate, Quantity = l.Quantity, Direction = l.Direction, EntryPrice = l.EntryPrice,
                        Multiplier = (int)l.Multiplier,
                    }).ToList(),
                };
                // The returned id is kept and sent with the next save or order from this screen.
                _loadedStrategyId = await _savedStrategyService.SaveAsync(saved);
                StatusText = $"策略 '{saved.Name}' 已保存";
                await LoadSavedStrategiesAsync();
            }
            catch (Exception ex) { _logger.LogError(ex, $"SaveStrategy error: {ex.Message}"); StatusText = $"保存失败: {ex.Message}"; }
        }

        /// <summary>自动生成策略名称，格式：{品种中文名}:{月份} 策略类型描述。仅用户未手动编辑时生效。</summary>
        private void AutoGenerateName()
        {
            // Once the user has typed a name nothing changes here, until RegenerateName or
            // ClearLegs clears the flag; an empty leg list keeps the previous name.
            if (_nameManuallyEdited) return;
            if (StrategyLegs.Count == 0) return;       // Keep previous name
            try
            {
                // Product part: {product code or Chinese name}
                var product = SelectedProduct?.ProductId ?? "";
                // Falls back to the upper-cased product id when no Chinese name is known; with no
                // product selected that part is empty.
                var displayName = ProductChineseName.GetChineseName(product) ?? product.ToUpper();

                // Contract month: 2606, 2608...
                var month = SelectedContractMonth ?? "";

                // Strategy description: buy/sell + call/put + strike price
                var parts = new List<string>();
                // One description per leg in panel order: futures legs give only direction plus
                // "期货", option legs give direction, call or put, and the strike.
                foreach (var leg in StrategyLegs)
                {
                    var direction = leg.Direction == "SELL" ? "卖出" : "买入";
                    string opDesc;
                    if (leg.OptionType == 'F')
                    {
                        opDesc = $"{direction}期货";
                    }
                    else
                    {
                        var type = leg.OptionType == 'C' ? "看涨期权" : "看跌期权";
                        // The strike prints with N0, whole numbers with group separators under the
                        // current culture, and a zero strike is left out.
                        var strike = leg.StrikePrice > 0 ? $" {leg.StrikePrice:N0}" : "";
                        opDesc = $"{direction}{type}{strike}";
                    }
                    parts.Add(opDesc);
                }

                // Two legs on month 2606 give "{name}:2606 买入看涨期权 3,500 + 卖出看涨期权 3,700" under a
                // culture that groups with commas.
                var name = $"{displayName}:{month} {string.Join(" + ", parts)}";
                _isAutoNaming = true;
                SavedStrategyName = name;
                _isAutoNaming = false;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"自动命名失败: {ex.Message}");
            }
        }

        /// <summary>重置手动编辑标记并重算名称（刷新按钮）。</summary>
        private void RegenerateName()
        {
            // Clearing the flag first lets AutoGenerateName overwrite a name the user typed.
            _nameManuallyEdited = false;
            AutoGenerateName();
            StatusText = "已重新生成策略名称";
        }

        /// <summary>腿列表变化时同步重算策略名称 + 更新命令状态。</summary>
        private void NotifyLegsChanged()
        {
            // Called after each leg add, remove, toggle and quantity change, so the name follows
            // the legs and Save/Order reflect the leg count.
            AutoGenerateName();
            SaveStrategyCommand.RaiseCanExecuteChanged();
            OrderStrategyCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// 整组下单：先刷新全组实时价，按实时价（为 0 时回退入场价）计算全组占用资金；
        /// 用户确认后保存策略并通过 IBrokerService.PlaceStrategyOrdersAsync 生成逐腿订单。
        /// </summary>
        private async Task PlaceStrategyOrderAsync()
        {
            // Same guard as the command's CanExecute, checked again because the command may be
            // invoked without it being re-queried.
            if (StrategyLegs.Count == 0 || string.IsNullOrWhiteSpace(SavedStrategyName))
            {
                StatusText = "请输入策略名称且至少有一条策略腿";
                return;
            }

            // If a refresh is already running, the refresh below returns at once without waiting,
            // and the order uses whatever prices the legs hold at that moment.
            try
            {
                // Step 1：刷新全组实时价，确保保证金按真实报价计算
                await RefreshRealTimePrices(quiet: true);

                // Step 2：构造 SavedStrategy 对象
                var saved = new SavedStrategy
                {
                    Id = _loadedStrategyId,
                    Name = SavedStrategyName.Trim(),
                    ExchangeId = SelectedExchangeId,
                    ProductId = SelectedProduct?.ProductId ?? "",
                    ContractMonth = SelectedContractMonth ?? "",
                    UnderlyingPrice = UnderlyingPrice,
                    Legs = StrategyLegs.Select(l => new SavedStrategyLeg
                    {
                        Symbol = l.Symbol,
                        ExchangeId = l.ExchangeId,
                        UnderlyingSymbol = l.UnderlyingSymbol,
                        InstrumentName = l.InstrumentName,
                        OptionType = l.OptionType,
                        StrikePrice = l.StrikePrice,
                        ExpiryDate = l.ExpiryDate,
                        Quantity = l.Quantity,
                        Direction = l.Direction,
                        // 用实时价（刷新后）回填作为下单入场/保证金计算口径
                        EntryPrice = l.CurrentPrice > 0 ? l.CurrentPrice : l.EntryPrice,
                        Multiplier = (int)l.Multiplier,
                    }).ToList(),
                };

                // Step 3：确认对话框展示全组资金
                var fund = Futures.Core.Helpers.OptionMarginCalculator.StrategyFund(saved);
                // The dialog lists each leg with the price that will be used, then the total from
                // OptionMarginCalculator.StrategyFund over that same saved object.
                var legDesc = string.Join("\n", saved.Legs.Select(l =>
                    $"  {l.Symbol}  {(l.Direction == "SELL" ? "卖出" : "买入")} ×{l.Quantity}  @ {l.EntryPrice:N2}"));
                // MessageBox.Show blocks the UI thread until answered; any answer but Yes ends
                // here with nothing saved or ordered.
                var confirm = System.Windows.MessageBox.Show(
                    $"确认下单策略「{saved.Name}」？\n{legDesc}\n预计占用资金: {fund:N2}\n\n下单将生成逐腿订单并按交易所标准口径扣占用资金。",
                    "确认下单",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question);
                if (confirm != System.Windows.MessageBoxResult.Yes) return;

                // Step 4：先保存策略以获得 Id
                var strategyId = await _savedStrategyService.SaveAsync(saved);
                // The saved record now holds current prices as its entry prices, while the legs on
                // screen keep their own entry prices; the id is kept so later saves and orders
                // send it.
                _loadedStrategyId = strategyId;
                saved.Id = strategyId;

                // Step 5：调下单引擎注册多腿组
                var result = await _brokerService.PlaceStrategyOrdersAsync(saved);
                // The strategy is already saved at this point, so the summary list is reloaded on
                // the failure path as well as on success.
                if (!result.Success)
                {
                    StatusText = $"下单失败: {result.RejectReason}";
                    _logger.LogWarning($"策略下单失败: {result.RejectReason}");
                    await LoadSavedStrategiesAsync();
                    return;
                }

                StatusText = $"🚀 已下单「{saved.Name}」，占用资金 {result.TotalFundRequired:N2}，共 {result.Orders.Count} 笔逐腿订单";
                await LoadSavedStrategiesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"PlaceStrategyOrder error: {ex.Message}");
                StatusText = $"下单失败: {ex.Message}";
            }
        }

        /// <summary>
        /// Opens a saved strategy: restores the name, product, month and chain, then rebuilds the
        /// legs from storage and refreshes their prices without awaiting.
        /// </summary>
        private async Task LoadSavedStrategy()
        {
            if (SelectedSavedStrategy == null) return;
            try
            {
                var saved = await _savedStrategyService.GetByIdAsync(SelectedSavedStrategy.Id);
                if (saved == null) { StatusText = "未找到策略"; return; }
                // Setting the name marks it as manually edited, but ClearLegs right after clears
                // that flag, so the next leg change renames the loaded strategy.
                SavedStrategyName = saved.Name;
                // Clears any legs and resets the id to 0, so the loaded id is set after it and a
                // later save updates this record.
                ClearLegs();
                _loadedStrategyId = saved.Id;
                // Opening a strategy before the product list has loaded would find no match, so
                // the products are fetched first.
                if (Products.Count == 0) await LoadProductsAsync();
                var match = Products.FirstOrDefault(p => p.ProductId == saved.ProductId);
                if (match != null)
                {
                    // The backing field is set directly so the SelectedProduct setter does not
                    // clear the chain and start its own month load; the change events are raised
                    // by hand.
                    _selectedProduct = match;
                    RaisePropertyChanged(nameof(SelectedProduct));
                    RaisePropertyChanged(nameof(SelectedExchangeId));
                    var months = await _dataService.GetContractMonthsByProductAsync(saved.ExchangeId, saved.ProductId);
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => { ContractMonths.Clear(); foreach (var m in months) ContractMonths.Add(m); });
                    if (!string.IsNullOrEmpty(saved.ContractMonth) && months.Contains(saved.ContractMonth))
                    {
                        // The month also bypasses its setter, which would start LoadUnderlyingData
                        // without suppressing the preset, and the preset would replace the legs
                        // being loaded.
                        _selectedContractMonth = saved.ContractMonth;
                        SelectedUnderlying = saved.ContractMonth;
                        RaisePropertyChanged(nameof(SelectedContractMonth));
                        // Tells LoadUnderlyingData to skip its preset step once; it clears the
                        // flag right after building the chain.
                        _suppressPreset = true;
                        await LoadUnderlyingData();
                    }
                }
                // When the product or month is not found the legs are still added, and the chart
                // prices them against whatever underlying price is already set.
                foreach (var sl in saved.Legs)
                {
                    // The current price starts at the stored entry price until the quiet refresh
                    // at the end replaces it.
                    var leg = new StrategyLeg
                    {
                        Symbol = sl.Symbol, ExchangeId = sl.ExchangeId, UnderlyingSymbol = sl.UnderlyingSymbol,
                        InstrumentName = sl.InstrumentName, OptionType = sl.OptionType, StrikePrice = sl.StrikePrice,
                        ExpiryDate = sl.ExpiryDate, Quantity = sl.Quantity, Direction = sl.Direction,
                        EntryPrice = sl.EntryPrice, Multiplier = sl.Multiplier, CurrentPrice = sl.EntryPrice,
                    };
                    // Each add raises CollectionChanged, which subscribes the leg;
                    // NotifyLegsChanged is not called here, so the loaded name stays as stored.
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => StrategyLegs.Add(leg));
                }
                StatusText = $"已加载策略 '{saved.Name}'，共 {saved.Legs.Count} 条腿";
                UpdatePnLChart();
                _ = RefreshRealTimePrices(quiet: true);
            }
            catch (Exception ex) { _logger.LogError(ex, $"LoadSavedStrategy error: {ex.Message}"); StatusText = $"加载失败: {ex.Message}"; }
        }

        /// <summary>
        /// Deletes the record behind the selected summary and reloads the list; the legs on screen
        /// stay as they are.
        /// </summary>
        private async Task DeleteSavedStrategy()
        {
            if (SelectedSavedStrategy == null) return;
            try
            {
                await _savedStrategyService.DeleteAsync(SelectedSavedStrategy.Id);
                StatusText = $"已删除策略 '{SelectedSavedStrategy.Name}'";
                await LoadSavedStrategiesAsync();
            }
            catch (Exception ex) { _logger.LogError(ex, $"DeleteSavedStrategy error: {ex.Message}"); StatusText = $"删除失败: {ex.Message}"; }
        }

        // Core methods
        private async Task LoadUnderlyingData()
        {
            // SelectedUnderlying holds the contract month; without it nothing is loaded.
            if (string.IsNullOrEmpty(SelectedUnderlying)) { StatusText = "请选择标的"; return; }

            StatusText = "正在加载数据...";
            try
            {
                _logger.LogInformation($"=== LoadUnderlyingData({SelectedUnderlying}) ===");

                // Map the option product ID to its futures product ID
                var productId = SelectedProduct?.ProductId ?? "";  // SelectedExchangeId 已通过 SelectedProduct 派生
                // The option product id is lower-cased and mapped to its underlying futures
                // product when the mapper knows one; otherwise the option id itself is used for
                // the futures search.
                var productCode = productId.ToLowerInvariant();
                if (FuturesOptionProductMapper.TryGetFuturesProductId(productCode, out var mapped) && mapped != null)
                    productCode = mapped;
                _logger.LogInformation($"产品代码={productCode} (品种={productId})");

                // 1. Get the nearest active futures contract price for the underlying
                var allFutures = await _dataService.GetFuturesAsync();
                // The underlying is the unexpired futures contract of that product with the
                // earliest expiry; among contracts expiring in 1, 3 and 6 months, the 1-month one
                // is chosen.
                var activeFut = allFutures
                    .Where(f => f.ProductId?.ToLower() == productCode && f.ExpiryDate >= DateTime.Now)
                    .OrderBy(f => f.ExpiryDate)
                    .FirstOrDefault();

                if (activeFut != null)
                {
                    // Record the futures contract symbol on the VM (for strategy re-use)
                    UnderlyingFuturesSymbol = activeFut.Symbol;

                    _logger.LogInformation($"找到活跃期货 {activeFut.Symbol}, productId={activeFut.ProductId}");
                    var price = await _dataService.GetLatestFuturesPriceAsync(activeFut.Symbol);
                    // A missing price becomes 0, which the code that follows reads as "no
                    // underlying".
                    UnderlyingPrice = price ?? 0m;
                    _logger.LogInformation($"期货价格={UnderlyingPrice}");
                }
                else
                {
                    _logger.LogWarning($"未找到 {productCode} 的活跃期货合约，跳过期货价格获取. AllFutures={allFutures.Count}");
                    // No futures contract available: clear both fields
                    UnderlyingFuturesSymbol = "";
                    UnderlyingPrice = 0m;
                }

                // 2. Get the option contract symbols (exact product + contract month match)
                var options = await _dataService.GetOptionsByProductMonthAsync(
                     SelectedExchangeId, SelectedProduct?.ProductId ?? "", SelectedUnderlying);
                _logger.LogInformation($"GetOptionsByProductMonthAsync('{SelectedUnderlying}') 返回 {options.Count} 条");

                // Fallbacks when the exact product/month query is empty: first any unexpired
                // option of the product id, then any whose underlying symbol contains the id.
                // Options without an expiry count as unexpired, and both fallbacks ignore the
                // month, so the chain may hold strikes from several expiries. If both fail the
                // method returns and the chain stays as it was.
                if (options.Count == 0)
                {
                    StatusText = $"未找到 {SelectedUnderlying} 的期权合约";
                    // Try match by product id only
                    var allOpts = await _dataService.GetOptionsAsync();
                    var byProduct = allOpts.Where(o => o.ProductId?.ToLower() == productId.ToLowerInvariant()
                                                      && (o.ExpiryDate == null || o.ExpiryDate >= DateTime.Now)).ToList();
                    _logger.LogInformation($"按productId='{productId}' 查找到 {byProduct.Count} 个期权");

                    if (byProduct.Count > 0)
                    {
                        options = byProduct;
                        _logger.LogWarning($"使用productId回退，找出 {options.Count} 个期权. 示例: {options[0].Symbol}");
                    }
                    else
                    {
                        // Fuzzy match UnderlyingSymbol containing productId
                        var byUnderlying = allOpts.Where(o => o.UnderlyingSymbol.Contains(productId, StringComparison.OrdinalIgnoreCase)
                                                              && (o.ExpiryDate == null || o.ExpiryDate >= DateTime.Now)).ToList();
                        _logger.LogInformation($"按UnderlyingSymbol模糊匹配 '{productId}' 查找到 {byUnderlying.Count} 个期权");

                        if (byUnderlying.Count > 0)
                        {
                            options = byUnderlying;
                            _logger.LogWarning($"使用模糊回退，找出 {options.Count} 个期权. 示例: {options[0].Symbol} underlying={options[0].UnderlyingSymbol}");
                        }
                        else
                            return;
                    }
                }

                // Separate call and put contracts
                var calls = options.Where(o => o.OptionType == 'C').OrderBy(o => o.StrikePrice).ToList();
                var puts = options.Where(o => o.OptionType == 'P').OrderBy(o => o.StrikePrice).ToList();

                // Union of strike prices
                var allStrikes = calls.Select(c => c.StrikePrice).Union(puts.Select(p => p.StrikePrice))
                    .Distinct().OrderBy(s => s).ToList();

                _logger.LogInformation($"行权价数量: {allStrikes.Count}, Calls: {calls.Count}, Puts: {puts.Count}");

                // 3. Get real-time quote for each strike
                var chainRows = new List<Futures.Core.Models.OptionChainRow>();
                // Each strike becomes one row with its call and its put; quotes are fetched one
                // after another, two lookups per strike. The row nearest the underlying price is
                // flagged at-the-money, ties going to the lower strike since MinBy keeps the first
                // of equal keys and strikes are ascending.
                foreach (var strike in allStrikes)
                {
                    bool isAtm = UnderlyingPrice > 0 &&
                        allStrikes.MinBy(s => Math.Abs(s - UnderlyingPrice)) == strike;

                    var row = new Futures.Core.Models.OptionChainRow { StrikePrice = strike, IsAtm = isAtm };

                    // Call quote
                    var call = calls.FirstOrDefault(c => c.StrikePrice == strike);
                    if (call != null)
                    {
                        row.CallSymbol = call.Symbol;
                        _logger.LogInformation($"查询CALL {call.Symbol} 实时行情...");
                        var callQuote = await _dataService.GetLatestOptionQuoteAsync(call.Symbol);
                        // A real-time quote counts only with a last price, and then bid, ask,
                        // delta and IV come with it; the daily fallback supplies only close,
                        // volume and open interest, so such rows have no IV.
                        if (callQuote != null && callQuote.LastPrice.HasValue)
                        {
                            row.CallLast = callQuote.LastPrice;
                            row.CallBid = callQuote.BidPrice1;
                            row.CallAsk = callQuote.AskPrice1;
                            row.CallVolume = (int)callQuote.Volume;
                            row.CallOpenInterest = (int)callQuote.OpenInterest;
                            row.CallDelta = callQuote.GreeksDelta;
                            row.CallIV = callQuote.ImpliedVolatility;
                            _logger.LogInformation($"CALL实时行情 最新价={callQuote.LastPrice}");
                        }
                        else
                        {
                            _logger.LogWarning($"CALL实时行情为null，尝试日线回退...");
                            var dailyQuote = await _dataService.GetLatestOptionDailyQuoteAsync(call.Symbol);
                            if (dailyQuote != null && dailyQuote.Close.HasValue)
                            {
                                row.CallLast = dailyQuote.Close;
                                row.CallVolume = (int)dailyQuote.Volume;
                                row.CallOpenInterest = (int)dailyQuote.OpenInterest;
                                _logger.LogWarning($"CALL日线回退 收盘价={dailyQuote.Close}");
                            }
                            else
                                _logger.LogInformation("CALL日线也为null（表可能为空），symbol=" + call.Symbol);
                        }
                    }

                    // Put quote
                    var put = puts.FirstOrDefault(p => p.StrikePrice == strike);
                    // The put side mirrors the call side, with the same real-time-then-daily
                    // order.
                    if (put != null)
                    {
                        row.PutSymbol = put.Symbol;
                        _logger.LogInformation($"查询PUT {put.Symbol} 实时行情...");
                        var putQuote = await _dataService.GetLatestOptionQuoteAsync(put.Symbol);
                        if (putQuote != null && putQuote.LastPrice.HasValue)
                        {
                            row.PutLast = putQuote.LastPrice;
                            row.PutBid = putQuote.BidPrice1;
                            row.PutAsk = putQuote.AskPrice1;
                            row.PutVolume = (int)putQuote.Volume;
                            row.PutOpenInterest = (int)putQuote.OpenInterest;
                            row.PutDelta = putQuote.GreeksDelta;
                            row.PutIV = putQuote.ImpliedVolatility;
                            _logger.LogInformation($"PUT实时行情 最新价={putQuote.LastPrice}");
                        }
                        else
                        {
                            _logger.LogWarning($"PUT实时行情为null，尝试日线回退...");
                            var dailyQuote = await _dataService.GetLatestOptionDailyQuoteAsync(put.Symbol);
                            if (dailyQuote != null && dailyQuote.Close.HasValue)
                            {
                                row.PutLast = dailyQuote.Close;
                                row.PutVolume = (int)dailyQuote.Volume;
                                row.PutOpenInterest = (int)dailyQuote.OpenInterest;
                                _logger.LogWarning($"PUT日线回退 收盘价={dailyQuote.Close}");
                            }
                            else
                                _logger.LogInformation("PUT日线也为null（表可能为空），symbol=" + put.Symbol);
                        }
                    }

                    chainRows.Add(row);
                }

                _logger.LogInformation($"构建期权链完成，共 {chainRows.Count} 行");
                // Counts rows where at least one side got a price, for the status line.
                int dataCount = chainRows.Count(r => r.CallLast != null || r.PutLast != null);
                _logger.LogInformation($"有行情数据的行权价数: {dataCount}/{chainRows.Count}");

                // 4. Update the UI
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Clearing and refilling happen in one dispatcher call, so bindings see the
                    // old chain until the new one is complete.
                    OptionChain.Clear();
                    foreach (var cr in chainRows)
                        OptionChain.Add(cr);

                    string underlyingDesc = UnderlyingPrice > 0
                        ? $"标的价: {UnderlyingPrice:F2}"
                        : $"标的价: 手动输入";
                    string dataDesc = dataCount > 0
                        ? $"{dataCount}/{chainRows.Count} 行权价有数据"
                        : "暂无行情数据(数据库无此合约记录)";
                    StatusText = $"已加载 {chainRows.Count} 个行权价，{underlyingDesc} | {dataDesc}";
                });

                // 5. If a preset is selected, apply it
                // When loading a saved strategy (_suppressPreset), skip preset to keep the loaded legs
                if (_suppressPreset)
                {
                    _suppressPreset = false;
                    return;
                }
                // The first load selects the first preset, whose setter applies it; later loads
                // re-apply the selected preset, which replaces the current legs with the preset's
                // legs at the new chain's strikes.
                if (StrategyPresets.Count > 0 && SelectedPreset == null)
                {
                    SelectedPreset = StrategyPresets[0];
                }
                else if (SelectedPreset != null)
                {
                    ApplyPreset();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"LoadData error: {ex.Message}");
                StatusText = $"加载失败: {ex.Message}";
            }
        }

        /// <summary>
        /// Adds one contract of one side of a chain row; direction defaults to BUY, and nothing is
        /// added before an underlying price is loaded.
        /// </summary>
        private async Task AddLeg(Futures.Core.Models.OptionChainRow row, string optionType, string direction = "BUY")
        {
            if (UnderlyingPrice <= 0) { StatusText = "请先加载标的"; return; }

            try
            {
                // "C" selects the call side and any other value the put side.
                string symbol = optionType == "C" ? row.CallSymbol ?? "" : row.PutSymbol ?? "";
                if (string.IsNullOrEmpty(symbol)) { StatusText = $"该行权价无{(optionType == "C" ? "看涨" : "看跌")}期权"; return; }

                // Find the option contract
                var option = await FindOptionContractAsync(symbol);
                // FindOptionContractAsync returns null when the symbol is not in the loaded chain
                // or its contract list, and the leg is then dropped without a status message.
                if (option == null) return;

                // Entry price is that side's mid, falling back to its last price when the mid is
                // not positive; with no last price the mid is kept as it is.
                double entryPrice = optionType == "C" ? (double)row.CallMid : (double)row.PutMid;
                if (entryPrice <= 0 && optionType == "C" && row.CallLast.HasValue) entryPrice = (double)row.CallLast.Value;
                if (entryPrice <= 0 && optionType != "C" && row.PutLast.HasValue) entryPrice = (double)row.PutLast.Value;

                var leg = new StrategyLeg
                {
                    Symbol = symbol,
                    ExchangeId = option.ExchangeId,
                    UnderlyingSymbol = option.UnderlyingSymbol,
                    InstrumentName = option.InstrumentName,
                    OptionType = option.OptionType,
                    StrikePrice = option.StrikePrice,
                    ExpiryDate = option.ExpiryDate,
                    Quantity = 1,
                    Direction = direction,
                    EntryPrice = entryPrice,
                    Multiplier = (double)option.Multiplier,
                    CurrentPrice = entryPrice,
                };


                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    StrategyLegs.Add(leg);
                    StatusText = $"添加腿: {leg.DisplayName} @ {leg.EntryPrice:F2}";
                });

                // Update P&L chart and auto-name/save button state
                UpdatePnLChart();
                NotifyLegsChanged();

                // Started without awaiting; if another refresh is running, this one returns at
                // once.
                _ = RefreshRealTimePrices(quiet: true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"AddLeg error: {ex.Message}");
            }
        }

        /// <summary>以标的期货当前价添加期货头寸到策略面板。</summary>
        private async Task AddFuturesLeg(string direction, int quantity = 1)
        {
            // Adds a futures position at the current underlying price; it needs both a positive
            // price and the futures symbol found by LoadUnderlyingData.
            if (UnderlyingPrice <= 0 || string.IsNullOrEmpty(UnderlyingFuturesSymbol))
            { StatusText = "请先加载标的（需有活跃期货合约）"; return; }

            try
            {
                // Contract multiplier: product parameters first, then contract data (1 contract = N units of the underlying asset)
                double multiplier = 1.0;
                // The multiplier stays 1 unless a source gives a value above 1: product parameters
                // for the mapped futures product first, then the data service's multiplier for the
                // futures symbol; lookup errors are swallowed and keep 1.
                try
                {
                    var productCode = (SelectedProduct?.ProductId ?? "").ToLowerInvariant();
                    if (FuturesOptionProductMapper.TryGetFuturesProductId(productCode, out var mappedFut) && mappedFut != null)
                        productCode = mappedFut;

                    var fromParams = await _productParamService.GetMultiplierAsync(productCode);
                    if (fromParams.HasValue && fromParams.Value > 1)
                        multiplier = fromParams.Value;
                    else
                    {
                        var paramVal = await _dataService.GetOptionMultiplierAsync(UnderlyingFuturesSymbol);
                        if (paramVal > 1) multiplier = (double)paramVal;
                    }
                }
                catch { }

                // Quantity comes from the caller: 1 from the buttons, the preset ratio from
                // ApplyPreset; the current underlying price serves as strike, entry and current
                // price.
                var leg = new StrategyLeg
                {
                    Symbol = UnderlyingFuturesSymbol,
                    OptionType = 'F',                  // Type futures marker
                    StrikePrice = UnderlyingPrice,     // Futures strike price = current price
                    Quantity = quantity,
                    Direction = direction,             // Buy/Sell
                    EntryPrice = (double)UnderlyingPrice,
                    Multiplier = multiplier,
                    InstrumentName = $"{SelectedProduct?.ProductId} Future",
                    UnderlyingSymbol = SelectedProduct?.ProductId ?? "",
                    CurrentPrice = (double)UnderlyingPrice,
                };
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    StrategyLegs.Add(leg);
                    StatusText = $"添加腿: {leg.DisplayName} @ {leg.EntryPrice:F2}";
                });

                // Update P&L chart and auto-name/save button state
                UpdatePnLChart();
                NotifyLegsChanged();

                _ = RefreshRealTimePrices(quiet: true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"AddFuturesLeg error: {ex.Message}");
            }
        }

        /// <summary>
        /// CollectionChanged unsubscribes the removed leg; the id of a loaded strategy is kept, so
        /// a later save still sends the same id.
        /// </summary>
        private void RemoveLeg(StrategyLeg leg)
        {
            StrategyLegs.Remove(leg);
            UpdatePnLChart();
            UpdateTotalPnL();
            NotifyLegsChanged();
            StatusText = $"已移除: {leg.DisplayName}";
        }

        /// <summary>
        /// Clears the loaded id, so the next save goes out with 0, and the manual-name flag; the
        /// name text itself is left unchanged.
        /// </summary>
        private void ClearLegs()
        {
            StrategyLegs.Clear();
            _loadedStrategyId = 0;
            _nameManuallyEdited = false;
            UpdatePnLChart();
            UpdateTotalPnL();
            StatusText = "已清空所有腿";
        }

        /// <summary>
        /// 刷新策略中每条腿的实时价格。
        /// </summary>
        public async Task RefreshRealTimePrices(bool quiet = false)
        {
            // A call while another refresh is running returns at once rather than waiting for it.
            if (IsRefreshing) return;
            if (StrategyLegs.Count == 0) { return; }

            IsRefreshing = true;
            RaisePropertyChanged(nameof(RefreshButtonText));

            var updated = 0;

            try
            {
                // A snapshot is iterated because legs may be added or removed while the awaits are
                // pending.
                foreach (var leg in StrategyLegs.ToList())
                {
                    // Futures: latest futures price; Options: latest real-time option quote
                    if (leg.OptionType == 'F')
                    {
                        var price = await _dataService.GetLatestFuturesPriceAsync(leg.Symbol);
                        // A leg whose lookup gives nothing keeps its previous current price and is
                        // not counted.
                        if (price != null)
                        {
                            leg.CurrentPrice = (double)price.Value;
                            updated++;
                        }
                    }
                    else
                    {
                        var quote = await _dataService.GetLatestOptionQuoteAsync(leg.Symbol);
                        if (quote != null && quote.LastPrice != null)
                        {
                            leg.CurrentPrice = (double)quote.LastPrice.Value;
                            updated++;
                        }
                    }
                }



                // The total and the chart are rebuilt once after all legs are refreshed.
                UpdateTotalPnL();
                UpdatePnLChart();
                // Reports updated over total legs, such as 3/4 when one quote had no last price;
                // the total is the leg count after the loop, not the snapshot's.
                if (!quiet) StatusText = $"实时价已更新 {updated}/{StrategyLegs.Count} 个合约";
            }
            catch (Exception ex)
            {
                if (!quiet) StatusText = $"刷新失败: {ex.Message}";
            }
            finally
            {
                // Reset in finally so an exception cannot leave refreshing blocked.
                IsRefreshing = false;
                RaisePropertyChanged(nameof(RefreshButtonText));
            }
        }

        /// <summary>
        /// Sums each leg's UnrealizedPnL and raises the display text and color that derive from the
        /// total.
        /// </summary>
        private void UpdateTotalPnL()
        {
            // Sum of all leg unrealized P&L values
            double total = 0;
            foreach (var leg in StrategyLegs)
                total += leg.UnrealizedPnL;  // 始终用实时价格求总盈亏

            TotalPnL = (decimal)total;
            RaisePropertyChanged(nameof(TotalPnLDisplay));
            RaisePropertyChanged(nameof(TotalPnLColor));
        }

        /// <summary>
        /// Rebuilds the legs from the selected preset: it clears the panel, finds the at-the-money
        /// row and adds each preset leg at an index offset from it.
        /// </summary>
        private void ApplyPreset()
        {
            // Without a preset, a positive underlying price and a loaded chain, the current legs
            // are left alone.
            if (SelectedPreset == null || UnderlyingPrice <= 0 || OptionChain.Count == 0) return;

            ClearLegs();
            StatusText = $"应用策略: {SelectedPreset.ChineseName}";

            // The ATM row is the strike nearest the underlying price; OrderBy is stable, so on a
            // tie the lower strike wins.
            var atm = OptionChain.OrderBy(r => Math.Abs((double)r.StrikePrice - (double)UnderlyingPrice)).FirstOrDefault();
            if (atm == null) return;

            int atmIdx = OptionChain.IndexOf(atm);

            foreach (var presetLeg in SelectedPreset.Legs)
            {
                // Offsets count chain rows, not price steps: with ATM at index 7, offset +2 uses
                // row 9 and -3 row 4. An offset outside the chain skips that leg, futures legs
                // included.
                int strikeIdx = atmIdx + presetLeg.StrikeOffset;
                if (strikeIdx < 0 || strikeIdx >= OptionChain.Count) continue;

                var row = OptionChain[strikeIdx];

                // Futures legs go through AddFuturesLeg, which looks the contract multiplier up.
                if (presetLeg.OptionType == 'F')
                {
                    // Both kinds of leg are added without awaiting, so legs land in the order
                    // their lookups finish, not in preset order.
                    _ = AddFuturesLeg(presetLeg.Direction, presetLeg.Ratio);
                }
                else
                {
                    // Option leg: find via the option chain and add asynchronously
                    string symbol;
                    double entryPrice;
                    if (presetLeg.OptionType == 'C')
                    {
                        symbol = row.CallSymbol ?? ""; entryPrice = (double)row.CallMid;
                    }
                    else
                    {
                        symbol = row.PutSymbol ?? ""; entryPrice = (double)row.PutMid;
                    }
                    // A side with no symbol at that strike is skipped, which leaves the leg count
                    // short of the preset's.
                    if (!string.IsNullOrEmpty(symbol))
                        _ = AddLegFromPresetAsync(symbol, entryPrice, presetLeg);
                }
            }
        }

        // Finds the option contract by full symbol (must be in the loaded chain, then looked up in the product/month contract list)
        private async Task<OptionContract?> FindOptionContractAsync(string symbol)
        {
            // Only symbols present in the loaded chain are looked up; each hit queries the
            // product/month contract list again and returns the entry with that exact symbol, or
            // null.
            if (string.IsNullOrEmpty(symbol)) return null;
            // First search the loaded option chain
            var optFromChain = OptionChain.Select(r => new { Call = r.CallSymbol, Put = r.PutSymbol })
                .Where(x => x.Call == symbol || x.Put == symbol)
                .Select(x => x.Call == symbol ? x.Call : x.Put)
                .FirstOrDefault();
            if (!string.IsNullOrEmpty(optFromChain))
                return (await _dataService.GetOptionsByProductMonthAsync(SelectedExchangeId, SelectedProduct?.ProductId ?? "", SelectedUnderlying!)).FirstOrDefault(o => o.Symbol == symbol);
            return null;
        }

        private async Task AddLegFromPresetAsync(string symbol, double entryPrice, PresetLeg presetLeg)
        {
            try
            {
                var option = await FindOptionContractAsync(symbol);
                if (option == null) return;

                // Quantity is the preset ratio; entry and current price both start at the chain
                // mid passed in.
                var leg = new StrategyLeg
                {
                    Symbol = symbol,
                    ExchangeId = option.ExchangeId,
                    UnderlyingSymbol = option.UnderlyingSymbol,
                    InstrumentName = option.InstrumentName,
                    OptionType = option.OptionType,
                    StrikePrice = option.StrikePrice,
                    ExpiryDate = option.ExpiryDate,
                    Quantity = presetLeg.Ratio,
                    Direction = presetLeg.Direction,
                    EntryPrice = entryPrice,
                    Multiplier = (double)option.Multiplier,
                    CurrentPrice = entryPrice,
                };

                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    StrategyLegs.Add(leg);
                    // Preset legs arrive one by one from separate async lookups, so the chart,
                    // name and price refresh run once, when the leg count reaches the number of
                    // preset legs (each adds one leg, with its ratio as quantity). A leg whose
                    // lookup returns nothing keeps the count short, and this block then never runs
                    // for that preset.
                    if (StrategyLegs.Count == GetExpectedLegCount())
                    {
                        UpdatePnLChart();
                        NotifyLegsChanged();
                        _ = RefreshRealTimePrices(quiet: true);
                    }
                });
            }
            catch (Exception ex) { _logger.LogError(ex, $"AddLegFromPreset error: {ex.Message}"); }
        }

        /// <summary>
        /// Counts expected legs as the number of the preset's legs, one strategy leg each, which is
        /// what the comparison in AddLegFromPresetAsync checks against.
        /// </summary>
        private int GetExpectedLegCount()
        {
            // The preset is read when each leg arrives, so a preset changed mid-build is compared
            // by the new preset's leg count.
            var preset = SelectedPreset;
            return preset?.Legs.Count ?? 0;
        }

        /// <summary>
        /// 生成并更新 P&L 曲线 + 热力图。
        /// 每次调用都从头生成完整图表数据源。
        /// </summary>
        private void UpdatePnLChart()
        {
            // Rebuilds every chart output from the current legs, underlying price, time slider,
            // volatility multiplier and range; the heat map rebuild after the try runs even when
            // this part fails.
            try
            {
                double curr = (double)UnderlyingPrice;
                var legs = StrategyLegs.ToList();
                // With no legs or no price every chart output is cleared and announced, and the
                // heat map call below clears itself the same way.
                if (legs.Count == 0 || curr <= 0)
                {
                    ChartSeries = [];
                    Metrics = null;
                    BreakEvenPoints.Clear();
                    _breakEvens.Clear();
                    _expiryBreakEvens.Clear();
                    _hasExpiryOnlyBreakEvens = false;
                    PnLHeatRows.Clear();
                    HeatHeaders = new string[HeatTimePoints]; // Clear column headers
                    RaisePropertyChanged(nameof(ChartSeries));
                    RaisePropertyChanged(nameof(BreakEvenText));
                    return;
                }

                // Recalculate the base IV
                RecalcBaseIv();

                var now = DateTime.Now;
                var target = TargetDateForPct();
                // Base IV has just been recalculated, so sigma reflects the latest chain IVs and
                // leg prices times the slider multiplier.
                double sigma = EffectiveSigma;

                // Model curve: 120 samples valued at the target date with sigma over ±HeatRangePct
                // around the current price; the second curve samples the same legs and range as at
                // expiry.
                var modelPoints = OptionPricingService.GeneratePnLDataModel(legs, curr, now, target,
                    sigma, points: 120, HeatRangePct);
                var intrinsicPoints = OptionPricingService.GeneratePnLData(legs, curr, now, points: 120, HeatRangePct);

                var modelValues = modelPoints.Select(p => new ObservablePoint(p.UnderlyingPrice, p.PnL)).ToArray();
                var intrinsicValues = intrinsicPoints.Select(p => new ObservablePoint(p.UnderlyingPrice, p.PnL)).ToArray();

                // Metrics are computed at the current time regardless of the time slider.
                Metrics = OptionPricingService.CalculateMetrics(legs, curr, now);

                // The X axis limits follow the model samples' price range.
                double minPrice = modelPoints.Min(p => p.UnderlyingPrice);
                double maxPrice = modelPoints.Max(p => p.UnderlyingPrice);
                var allPnls = modelPoints.Select(p => p.PnL).Concat(intrinsicPoints.Select(p => p.PnL));
                double minPL = allPnls.Min();
                double maxPL = allPnls.Max();
                // The Y axis is padded by 10% of the P&L spread across both curves, at least 1:
                // P&L from -500 to 1500 gives padding 200 and an axis of -700..1700.
                double rangePL = (maxPL - minPL) * 0.1;
                if (rangePL < 1) rangePL = 1;

                var allSeries = new List<ISeries>();

                // ---- 正负区域填充（盈亏分区）----
                var profitModel = modelValues.Select(p => new ObservablePoint(p.X!.Value, Math.Max(p.Y ?? 0, 0))).ToArray();
                // Model values are split at zero: the profit series keeps positives and puts zero
                // elsewhere, the loss series the opposite, so each filled area stops at the zero
                // line.
                var lossModel = modelValues.Select(p => new ObservablePoint(p.X!.Value, Math.Min(p.Y ?? 0, 0))).ToArray();

                // The filled area series return null tooltip labels, so hovering reports only the
                // main curve.
                allSeries.Add(new StepLineSeries<ObservablePoint>
                {
                    Values = profitModel,
                    Name = "盈利区",
                    Fill = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(new SkiaSharp.SKColor(0xE5, 0x39, 0x35, 0x3C)),
                    Stroke = null,
                    GeometrySize = 0,
                    YToolTipLabelFormatter = _ => null!,
                });
                allSeries.Add(new StepLineSeries<ObservablePoint>
                {
                    Values = lossModel,
                    Name = "亏损区",
                    Fill = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(new SkiaSharp.SKColor(0x2E, 0x7D, 0x32, 0x3C)),
                    Stroke = null,
                    GeometrySize = 0,
                    YToolTipLabelFormatter = _ => null!,
                });

                // The main curve is named after the slider: at 100 it is labelled as expiry,
                // otherwise with the remaining-days text.
                allSeries.Add(new LineSeries<ObservablePoint>
                {
                    Values = modelValues,
                    Name = TimeElapsedPct >= 100 ? "P&L (到期)" : ($"P&L ({TimeElapsedText})"),
                    Stroke = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(SKColors.DodgerBlue, 2),
                    Fill = null,
                    GeometrySize = 0,
                    LineSmoothness = 0,
                    IsHoverable = true,
                    YToolTipLabelFormatter = point =>
                        $"标的价 {point.Coordinate.SecondaryValue:N2}  →  P&L {point.Coordinate.PrimaryValue:+0.00;-0.00}",
                });
                // The dashed expiry reference is drawn only while the slider is short of expiry.
                if (TimeElapsedPct < 100)
                {
                    allSeries.Add(new LineSeries<ObservablePoint>
                    {
                        Values = intrinsicValues,
                        Name = "P&L (到期参照)",
                        Stroke = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(SKColors.Orange, 2)
                        {
                            PathEffect = new LiveChartsCore.SkiaSharpView.Painting.Effects.DashEffect(new float[] { 6, 3 }),
                        },
                        Fill = null,
                        GeometrySize = 0,
                        LineSmoothness = 0,
                        YToolTipLabelFormatter = _ => null!,
                    });
                }

                // ---- 零线 + 盈亏平衡竖线 ----
                allSeries.Add(new LineSeries<ObservablePoint>
                {
                    Values = new[]
                    {
                        new ObservablePoint(modelValues[0].X, 0),
                        new ObservablePoint(modelValues[modelValues.Length - 1].X, 0),
                    },
                    Name = "零线",
                    Stroke = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(SKColors.Gray, 1),
                    Fill = null,
                    GeometrySize = 0,
                    YToolTipLabelFormatter = _ => null!,
                });

                // Break-evens come from the sampled points through FindBreakEvens; an empty sample
                // list gives none.
                var breakEvens = modelPoints.Count > 0 ? OptionPricingService.FindBreakEvens(modelPoints) : new List<double>();
                var expiryBreakEvens = intrinsicPoints.Count > 0 ? OptionPricingService.FindBreakEvens(intrinsicPoints) : new List<double>();
                _breakEvens = breakEvens;
                // Expiry break-evens are kept only when the current curve has none: a current
                // curve wholly below zero whose expiry curve crosses zero twice gives two orange
                // markers and the reference text.
                _hasExpiryOnlyBreakEvens = breakEvens.Count == 0 && expiryBreakEvens.Count > 0;
                _expiryBreakEvens = _hasExpiryOnlyBreakEvens ? expiryBreakEvens : new();
                // Each break-even becomes a vertical dashed segment spanning the P&L range, with a
                // dot at each end.
                foreach (var be in breakEvens)
                {
                    allSeries.Add(new LineSeries<ObservablePoint>
                    {
                        Values = new[]
                        {
                            new ObservablePoint(be, minPL),
                            new ObservablePoint(be, maxPL),
                        },
                        Name = $"盈亏平衡 {be:F2}",
                        Stroke = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(SKColors.Blue, 1)
                        {
                            PathEffect = new LiveChartsCore.SkiaSharpView.Painting.Effects.DashEffect(new float[] { 4, 3 }),
                        },
                        Fill = null,
                        GeometrySize = 6,
                        GeometryFill = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(SKColors.Blue),
                        GeometryStroke = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(SKColors.White, 1),
                        LineSmoothness = 0,
                        YToolTipLabelFormatter = _ => null!,
                    });
                }
                // Expiry-only break evens (drawn in orange)
                if (_hasExpiryOnlyBreakEvens)
                {
                    foreach (var be in expiryBreakEvens)
                    {
                        allSeries.Add(new LineSeries<ObservablePoint>
                        {
                            Values = new[]
                            {
                                new ObservablePoint(be, minPL),
                                new ObservablePoint(be, maxPL),
                            },
                            Name = $"到期平衡 {be:F2}",
                            Stroke = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(SKColors.Orange, 1)
                            {
                                PathEffect = new LiveChartsCore.SkiaSharpView.Painting.Effects.DashEffect(new float[] { 2, 2 }),
                            },
                            Fill = null,
                            GeometrySize = 5,
                            GeometryFill = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(SKColors.Orange),
                            GeometryStroke = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(SKColors.White, 1),
                            LineSmoothness = 0,
                            YToolTipLabelFormatter = _ => null!,
                        });
                    }
                }

                // Sync the BreakEvenPoints data source (consumed by the chart panel)
                BreakEvenPoints.Clear();
                // BreakEvenPoints is a plain List, so nothing is notified; readers see the new
                // points only when they read it again.
                foreach (var be in breakEvens)
                    BreakEvenPoints.Add(new StrategyPnLPoint { UnderlyingPrice = be, PnL = 0 });

                // ---- "current price" vertical reference line ----
                if (curr > 0 && curr >= minPrice && curr <= maxPrice)
                {
                    // The current-price line is added only when that price lies inside the sampled
                    // X range.
                    allSeries.Add(new LineSeries<ObservablePoint>
                    {
                        Values = new[]
                        {
                            new ObservablePoint(curr, minPL),
                            new ObservablePoint(curr, maxPL),
                        },
                        Name = $"当前标的 {curr:F2}",
                        Stroke = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(SKColors.Red, 2),
                        Fill = null,
                        GeometrySize = 6,
                        GeometryFill = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(SKColors.Red),
                        GeometryStroke = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(SKColors.White, 1),
                        LineSmoothness = 0,
                        YToolTipLabelFormatter = _ => null!,
                    });
                }

                // ---- 坐标轴 ----
                XAxes = new[]
                {
                    new Axis
                    {
                                    Name = "标的价",
                        Labeler = val => val.ToString("F2"),
                        MinLimit = minPrice,
                        MaxLimit = maxPrice,
                    },
                };
                YAxes = new[]
                {
                    new Axis
                    {
                        Name = "P&L (￥)",
                        Labeler = val => val.ToString("F2"),
                        MinLimit = minPL - rangePL,
                        MaxLimit = maxPL + rangePL,
                    },
                };

                // Assigning new arrays and raising their names makes the chart swap its whole data
                // source at once.
                ChartSeries = allSeries.ToArray();
                RaisePropertyChanged(nameof(ChartSeries));
                RaisePropertyChanged(nameof(XAxes));
                RaisePropertyChanged(nameof(YAxes));
                RaisePropertyChanged(nameof(BreakEvenText));

                // Sync the P&L sample-point data (consumed by the chart panel)
                PnLDataPoints.Clear();
                // PnLDataPoints gets the model samples, raising one collection event per point.
                foreach (var pt in modelPoints)
                    PnLDataPoints.Add(pt);

                // Reads the derived texts after Metrics and break-evens are set, so the status
                // matches this rebuild.
                StatusText = $"P&L 已更新: {TimeElapsedText} / {BaseIvText} {IvMultipleText} / " +
                             $"盈亏平衡 {BreakEvenText}";
            }
            catch (Exception ex) { _logger.LogError(ex, $"UpdateChart error: {ex.Message}"); }

            // Also update the P&L heat map
            UpdatePnLHeatMap();
        }

        /// <summary>
        /// 15 × 10 盈亏热力图（价格 × 时间）。
        /// </summary>
        private void UpdatePnLHeatMap()
        {
            // Builds a 15 × 10 grid of theoretical P&L, price rows by time columns, over the next
            // five trading days at two times each, coloring each cell against the largest absolute
            // value in the grid.
            try
            {
                var legs = StrategyLegs.ToList();
                double curr = (double)UnderlyingPrice;
                // With no legs or no price the grid and its headers are emptied.
                if (legs.Count == 0 || curr <= 0) { PnLHeatRows.Clear(); HeatHeaders = new string[HeatTimePoints]; return; }

                DateTime now = DateTime.Now;
                // Uses the same sigma as the chart, but the columns follow the calendar, not the
                // time slider.
                double sigma = EffectiveSigma;

                // ---- 1. 生成时间列 ----
                // Take the next 5 trading days × 2 columns per day (before = 9:00 / after = 15:00)
                var futureDays = _tradingDays.Where(d => d.Date >= now.Date).Take(5).ToList();
                // When the calendar knows fewer than five upcoming trading days, weekdays counted
                // from today are appended until there are five; holidays are not skipped in that
                // padding.
                if (futureDays.Count < 5)
                {
                    // Pad to 5 days (skipping weekends)
                    var d = now.Date;
                    while (futureDays.Count < 5)
                    {
                        if (d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday)
                            futureDays.Add(d);
                        d = d.AddDays(1);
                    }
                }

                var labels = new string[HeatTimePoints];
                var timePoints = new List<DateTime>();
                var zhWeekDay = new[] { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };

                // Column i uses day i/2, at 9:00 for even i and 15:00 for odd i, so columns 4 and
                // 5 are the third day's two times.
                for (int i = 0; i < HeatTimePoints; i++)
                {
                    var day = futureDays[i / 2];
                    var time = (i % 2 == 0) ? new TimeSpan(9, 0, 0) : new TimeSpan(15, 0, 0);
                    // For a TimeSpan, hh is the hour component from 0 to 23, so the afternoon
                    // column prints as 15:00.
                    var dt = day.Add(time);
                    timePoints.Add(dt);
                    // 格式：周X(MM-dd)HH:mm
                    labels[i] = $"{zhWeekDay[(int)day.DayOfWeek]}({day:MM-dd}){time:hh\\:mm}";
                }

                // Sync the column headers onto the VM (the XAML column headers bind to HeatHeaders[index])
                HeatHeaders = labels;

                // ---- 2. 生成价格轴 ----
                double range = curr * HeatRangePct / 100.0;
                // Rows span ±HeatRangePct around the current price with the bottom floored at 1:
                // at 4000 with 10% they run 3600..4400 in steps of 800/14 ≈ 57.14.
                double minP = Math.Max(curr - range, 1);
                double maxP = curr + range;
                double step = (maxP - minP) / (double)(HeatPriceRows - 1);

                // ---- 3. 填充盈亏值 ----
                var pnlMatrix = new double[HeatPriceRows][];
                double maxAbsPnl = 0;

                for (int p = 0; p < HeatPriceRows; p++)
                {
                    double priceAtRow = minP + step * p;
                    pnlMatrix[p] = new double[HeatTimePoints];
                    for (int t = 0; t < HeatTimePoints; t++)
                    {
                        // Each cell values the legs at that row's price and that column's time
                        // with the shared sigma.
                        double pnl = OptionPricingService.CalculateTheoreticalPnL(legs, priceAtRow, now, timePoints[t], sigma); // r=0.02 default
                        pnlMatrix[p][t] = pnl;
                        if (Math.Abs(pnl) > maxAbsPnl) maxAbsPnl = Math.Abs(pnl);
                    }
                }

                // An all-zero grid would divide by zero in HeatColor, so the scale becomes 1.
                if (maxAbsPnl <= 1e-9) maxAbsPnl = 1;

                // ---- 4. 生成 View ----
                PnLHeatRows.Clear();
                // Rows are emitted highest price first, so the top of the grid is the top of the
                // range; P&L is rounded to whole units, price and % change to one decimal.
                for (int p = HeatPriceRows - 1; p >= 0; p--)
                {
                    double priceAtRow = minP + step * p;
                    double pctChange = (priceAtRow - curr) / curr * 100;

                    var row = new PnLHeatRow
                    {
                        UnderlyingPrice = Math.Round(priceAtRow, 1),
                        ChangePercent = Math.Round(pctChange, 1),
                    };

                    for (int t = 0; t < HeatTimePoints; t++)
                    {
                        double pnl = pnlMatrix[p][t];
                        row.PnLs.Add(Math.Round(pnl, 0));
                        // Colors are scaled by the grid's largest absolute P&L, not by each row's.
                        row.PnLColors.Add(HeatColor(pnl, maxAbsPnl));
                    }

                    PnLHeatRows.Add(row);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"UpdatePnLHeatMap error: {ex.Message}");
            }
        }

        /// <summary>二元色阶：正 → 红，负 → 绿</summary>
        private static string HeatColor(double pnl, double maxAbs)
        {
            // Values within ±0.5 of zero get a neutral color regardless of scale.
            if (Math.Abs(pnl) < 0.5) return "#F5F5F5";
            double intensity = Math.Min(Math.Abs(pnl) / maxAbs, 1.0);
            // Profit darkens red by lowering green and blue together: pnl 500 with maxAbs 1000
            // gives intensity 0.5, g = 235 − 85 = 150, and #FF9696.
            if (pnl > 0)
            {
                // Light red → dark red
                int g = 235 - (int)(intensity * 170), b = g;
                return $"#FF{g:X2}{b:X2}";
            }
            else
            {
                // Light green → dark green
                int r = 232 - (int)(intensity * 160);
                // Loss darkens green by lowering red and blue together: pnl -1000 with maxAbs 1000
                // gives intensity 1, r = 232 − 160 = 72, and #48FF48.
                return $"#{r:X2}FF{r:X2}";
            }
        }

        /// <summary>
        /// Stops the periodic refresh; a callback already running may still complete after this.
        /// </summary>
        public void Dispose()
        {
            _realTimeTimer?.Dispose();
            _realTimeTimer = null;
        }
    }
}
