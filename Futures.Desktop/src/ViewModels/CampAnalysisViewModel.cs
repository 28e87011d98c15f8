/*
 * Turns stored futures holding records into per-camp product cards, where a camp is a group of
 * brokers matched by keyword. AnalyzeAsync reloads the camp keywords from config and queries the
 * persistence service for one period, or for two periods when comparing. It then sums each camp's
 * long and short changes per product code. DistributeToCamps splits the resulting rows into three
 * bound collections and keeps an unfiltered copy of each in _fullRows. ApplySortAndRatios ranks
 * and trims every collection to the Top N and sets the bar widths. ComputeDisagreement then reads
 * the trimmed collections to find products whose camps point in opposite net directions.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Futures.Core.Data;
using Futures.Core.Models;
using Futures.Core.Services;
using Prism.Commands;
using Prism.Mvvm;

namespace Futures.Desktop.ViewModels;

/// <summary>
/// Camp data for a single product in a single camp.
/// </summary>
public class CampCardRow
{
    public string CampName { get; set; } = "";
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    /// <summary>
    /// Sum over every matched broker for this camp and product on one trade date. In comparison
    /// mode it instead holds the first period minus the second period.
    /// </summary>
    public long LongChg { get; set; }
    public long ShortChg { get; set; }
    /// <summary>
    /// For example, LongChg 3000 and ShortChg 5000 give NetChg -2000 and AbsNetChg 2000; AbsNetChg
    /// is the sort key for ranking.
    /// </summary>
    public long NetChg => LongChg - ShortChg;
    public long AbsNetChg => Math.Abs(NetChg);
    public int RankNo { get; set; }
    public int BrokerCount { get; set; }
    public string BrokerNames { get; set; } = "";

    /// <summary>
    /// ComputeDisagreement compares these exact strings across camps, and it treats "=" (zero net)
    /// as having no direction.
    /// </summary>
    public string NetDirectionText => NetChg > 0 ? "多" : NetChg < 0 ? "空" : "=";
    public string NetDirectionBg => NetChg > 0 ? "#FF5252" : NetChg < 0 ? "#69F0AE" : "#666";

    /// <summary>Product code with Chinese product name for display.</summary>
    public string ProductDisplayLabel => !string.IsNullOrEmpty(ProductName) && ProductName != ProductCode
        ? $"{ProductCode} {ProductName}" : ProductCode;

    /// <summary>Long change formatted with thousands separator.</summary>
    public string LongChgDisplay => LongChg.ToString("N0");

    public string ShortChgDisplay => ShortChg.ToString("N0");

    /// <summary>
    /// A positive value gets an explicit plus sign, so 1234 shows as "+1,234". A negative value
    /// already carries its minus sign from N0 formatting, and zero shows as "0".
    /// </summary>
    public string NetChgDisplay => NetChg > 0 ? $"+{NetChg:N0}" : NetChg < 0 ? $"{NetChg:N0}" : "0";

    /// <summary>Proportional bar width (0-100) for long side.</summary>
    public double LongFillRatio { get; set; }

    /// <summary>Proportional bar width (0-100) for short side.</summary>
    public double ShortFillRatio { get; set; }

    /// <summary>Tooltip showing full details.</summary>
    public string ToolTipText => $"{ProductDisplayLabel} | {BrokerCount} 家经纪商\n加多: {LongChg:N0}\n加空: {ShortChg:N0}\n净变化: {NetChgDisplay}\n涉及: {BrokerNames}";
}

/// <summary>
/// Represents a product where multiple camps have conflicting directions.
/// </summary>
public class DisagreedProductRow
{
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    /// <summary>
    /// "-" marks a camp that has no row for this product among its displayed rows;
    /// ComputeDisagreement writes it when the camp's lookup is null.
    /// </summary>
    public string InstitutionDir { get; set; } = "-";
    public string FamilyDir { get; set; } = "-";
    public string ForeignDir { get; set; } = "-";

    public string ProductDisplayLabel => !string.IsNullOrEmpty(ProductName) && ProductName != ProductCode
        ? $"{ProductCode} {ProductName}" : ProductCode;

    /// <summary>Number of distinct directions among the camps (ignoring '-' and '=').</summary>
    public int DisagreementCount
    {
        get
        {
            // Empty camps ("-") and zero-net camps ("=") are dropped before counting. So "多", "空",
            // "-" counts 2, and "多", "多", "=" counts 1.
            var dirs = new[] { InstitutionDir, FamilyDir, ForeignDir }
                .Where(d => d != null && d != "-" && d != "=")
                .Distinct().ToList();
            return dirs.Count;
        }
    }

    /// <summary>
    /// The background choice depends only on DisagreementCount, using one color at three or more
    /// distinct directions and the other below that.
    /// </summary>
    public string RowBgColor => DisagreementCount >= 3 ? "#3D1A1A" : "#2A1A1A";
}

/// <summary>
/// ViewModel for the Camp (Broker Classification) Analysis tab.
/// </summary>
public class CampAnalysisViewModel : BindableBase
{
    private readonly IFutHoldingPersistenceService _persistence;
    private readonly IConfigService _configService;
    /// <summary>
    /// Maps camp name to its broker keywords. It is replaced wholesale by LoadCampDefinitions, and
    /// its enumeration order decides which camp MatchCamp picks first.
    /// </summary>
    private Dictionary<string, string[]> _campDefinitions = new();
    /// <summary>
    /// Keyed by the three collection instances themselves. It holds every row of the last analysis,
    /// so Top N can be widened again without re-querying.
    /// </summary>
    private readonly Dictionary<ObservableCollection<CampCardRow>, List<CampCardRow>> _fullRows = new();

    // Display: universal product code pattern (strip trailing month digits)
    // e.g., "rb2605" -> "rb", "SRMA605" -> "SRMA"
    private static readonly Regex ProductCodeRegex = new(
        @"^([A-Za-z]+)", RegexOptions.Compiled);

    // ======== Properties ========

    public ObservableCollection<CampCardRow> InstitutionProducts { get; } = new();
    public ObservableCollection<CampCardRow> FamilyProducts { get; } = new();
    public ObservableCollection<CampCardRow> ForeignProducts { get; } = new();

    // ---- Display Controls ----
    public ObservableCollection<int> TopNOptions { get; } = new() { 5, 10, 20, 0 };
    /// <summary>
    /// Zero means no limit; TopNOptions lists it as the last choice.
    /// </summary>
    private int _selectedTopN = 10;
    public int SelectedTopN
    {
        get => _selectedTopN;
        // Only a real change re-ranks the rows already loaded; nothing is queried again.
        set { if (SetProperty(ref _selectedTopN, value)) ReapplyFilters(); }
    }
    public string SelectedTopNDisplay
    {
        get => _selectedTopN == 0 ? "全部" : $"Top {_selectedTopN}";
        // The setter ignores its value, because the label is always derived from _selectedTopN.
        set { }
    }

    // ---- Compare Mode ----
    public ObservableCollection<CompareMode> CompareModes { get; } = new()
    {
        CompareMode.Single, CompareMode.DayOverDay, CompareMode.WeekOverWeek
    };
    private CompareMode _selectedCompareMode = CompareMode.Single;
    /// <summary>Changing the mode triggers re-analysis (not just display filter),
    /// since DoD/WoW require loading different date ranges.</summary>
    public CompareMode SelectedCompareMode
    {
        get => _selectedCompareMode;
        set
        {
            // AnalyzeAsync is started here without being awaited, so the setter returns while
            // loading is still in progress.
            if (SetProperty(ref _selectedCompareMode, value))
                AnalyzeAsync();
        }
    }
    /// <summary>Chinese display label for current compare mode (for summary).</summary>
    public static string GetCompareModeLabel(CompareMode mode) => mode switch
    {
        CompareMode.Single => "单期",
        CompareMode.DayOverDay => "日环比",
        CompareMode.WeekOverWeek => "周环比",
        _ => "单期"
    };

    private bool _hasDisagreement;
    public bool HasDisagreement
    {
        get => _hasDisagreement;
        set => SetProperty(ref _hasDisagreement, value);
    }

    private int _disagreedProductsCount;
    public int DisagreedProductsCount
    {
        get => _disagreedProductsCount;
        set => SetProperty(ref _disagreedProductsCount, value);
    }

    public ObservableCollection<DisagreedProductRow> DisagreedProducts { get; } = new();

    /// <summary>
    /// StartDate is read only in Single mode. The comparison modes derive both of their periods
    /// from EndDate alone.
    /// </summary>
    private DateTime _startDate = DateTime.Today.AddDays(-5);
    public DateTime StartDate
    {
        get => _startDate;
        set => SetProperty(ref _startDate, value);
    }

    private DateTime _endDate = DateTime.Today;
    public DateTime EndDate
    {
        get => _endDate;
        set => SetProperty(ref _endDate, value);
    }

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    private string _statusText = "就绪";
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    private bool _hasData;
    public bool HasData
    {
        get => _hasData;
        set => SetProperty(ref _hasData, value);
    }

    private string _summaryText = "";
    public string SummaryText
    {
        get => _summaryText;
        set => SetProperty(ref _summaryText, value);
    }

    public ICommand AnalyzeCommand { get; }

    // ======== Constructor ========

    public CampAnalysisViewModel(IFutHoldingPersistenceService persistence,
        IConfigService configService)
    {
        _persistence = persistence;
        _configService = configService;

        // The button path awaits the same AnalyzeAsync that the compare-mode setter starts
        // directly.
        AnalyzeCommand = new DelegateCommand(async () => await AnalyzeAsync());
    }

    public void LoadCampDefinitions()
    {
        // Each camp's keyword list is turned into an array. A camp with an empty list therefore
        // matches no broker.
        var config = _configService.Load();
        // Keyword arrays are copied so later edits to the config object do not change matching
        // until this method runs again (at the start of the next analysis).
        _campDefinitions = config.CampSettings.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray());
    }

    // ======== Core Analysis ========

    private async Task AnalyzeAsync()
    {
        // An inverted range stops here, before any state is reset, so the cards from the previous
        // analysis stay visible.
        if (StartDate > EndDate)
        {
            StatusText = "开始日期不能晚于截止日期";
            return;
        }

        // The flags and disagreement rows are cleared up front. The camp collections themselves
        // are cleared later, in DistributeToCamps.
        IsLoading = true;
        HasData = false;
        DisagreedProducts.Clear();
        HasDisagreement = false;
        try
        {
            // Camps are loaded for each analysis, so keywords saved on Camp settings apply.
            LoadCampDefinitions();
            StatusText = SelectedCompareMode == CompareMode.Single
                ? "正在查询数据..."
                : $"正在查询 {GetCompareModeLabel(SelectedCompareMode)} 数据...";

            // The time of day is dropped; queries work on whole trade dates.
            var endDate = DateOnly.FromDateTime(EndDate);

            // Load records based on compare mode
            // Single: load StartDate~EndDate (all in one period)
            // DoD/WoW: load period1 (recent) + period2 (comparison) separately
            if (SelectedCompareMode == CompareMode.Single)
            {
                var startDate = DateOnly.FromDateTime(StartDate);
                // AggregateRecords keeps only the latest TradeDate within the result. So a
                // multi-day range shows the last date that has records, not a sum over the range.
                var records = await _persistence.GetByDateRangeAsync(startDate, endDate);
                StatusText = $"查询到 {records.Count} 条记录，正在进行阵营分析...";
                PopulateCards(records);
            }
            else
            {
                // Period 1: recent (endDate)
                // Period 2: comparison (end-1d for DoD, end-7d for WoW)
                DateOnly p1Start, p1End, p2Start, p2End;
                string p1Label, p2Label;

                if (SelectedCompareMode == CompareMode.DayOverDay)
                {
                    // Period 1 is the end date alone.
                    p1Start = endDate;      p1End = endDate;
                    // Day over day compares the end date with the latest earlier date holding
                    // records (the previous trading day, across weekends and holidays).
                    var prevDate = await _persistence.GetLatestTradeDateBeforeAsync(endDate) ?? endDate.AddDays(-1);
                    p2Start = prevDate; p2End = prevDate;
                    p1Label = endDate.ToString("MM-dd");
                    p2Label = prevDate.ToString("MM-dd");
                }
                else // WeekOverWeek
                {
                    // For end date D, period 1 covers D-6 to D and period 2 covers D-13 to D-7,
                    // which are two back-to-back seven-day windows.
                    p1Start = endDate.AddDays(-6); p1End = endDate;
                    p2Start = endDate.AddDays(-13); p2End = endDate.AddDays(-7);
                    p1Label = $"{endDate.AddDays(-6):MM-dd}~{endDate:MM-dd}";
                    p2Label = $"{endDate.AddDays(-13):MM-dd}~{endDate.AddDays(-7):MM-dd}";
                }

                StatusText = $"加载第1期({p1Label})数据...";
                // The two queries run one after the other, so StatusText can report each stage as
                // it goes.
                var records1 = await _persistence.GetByDateRangeAsync(p1Start, p1End);

                StatusText = $"加载第2期({p2Label})数据...";
                var records2 = await _persistence.GetByDateRangeAsync(p2Start, p2End);

                StatusText = $"第1期: {records1.Count} 条, 第2期: {records2.Count} 条, 正在计算对比...";
                PopulateCardsWithComparison(records1, records2, p1Label, p2Label);
            }

            // This must run after the cards are filled. It reads the collections after the Top N
            // trim, so a product that falls outside the limit in a camp counts as absent there.
            ComputeDisagreement();
            HasData = InstitutionProducts.Count > 0 || FamilyProducts.Count > 0 || ForeignProducts.Count > 0;

            // This counts card rows, not distinct products. A product that appears in two camps
            // adds 2.
            var totalCount = InstitutionProducts.Count + FamilyProducts.Count + ForeignProducts.Count;
            var parts = new List<string>();

            if (InstitutionProducts.Count > 0)
            {
                // The collection is already sorted by |net|, so this takes the three largest. A
                // net of -123456 renders as "净空12.3万", since 12.3456 is formatted with "0.#".
                var top3 = InstitutionProducts.Take(3).Select(r =>
                    $"{r.ProductCode}(净{r.NetDirectionText}{Math.Abs(r.NetChg)/10000.0:0.#}万)");
                parts.Add($"五大机构: {string.Join(", ", top3)}...");
            }
            if (FamilyProducts.Count > 0)
            {
                var top3 = FamilyProducts.Take(3).Select(r =>
                    $"{r.ProductCode}(净{r.NetDirectionText}{Math.Abs(r.NetChg)/10000.0:0.#}万)");
                parts.Add($"五大家人: {string.Join(", ", top3)}...");
            }
            if (ForeignProducts.Count > 0)
            {
                var top3 = ForeignProducts.Take(3).Select(r =>
                    $"{r.ProductCode}(净{r.NetDirectionText}{Math.Abs(r.NetChg)/10000.0:0.#}万)");
                parts.Add($"外资: {string.Join(", ", top3)}...");
            }

            var compareLabel = GetCompareModeLabel(SelectedCompareMode);
            var disagreeNote = HasDisagreement ? $" | ⚡{DisagreedProductsCount}个品种分歧" : "";
            SummaryText = $"{compareLabel} 📊 {totalCount} 个品种{disagreeNote} | " + string.Join(" | ", parts);
            StatusText = $"分析完成: {totalCount} 个品种{disagreeNote}";
        }
        catch (Exception ex)
        {
            // On a failure the error goes only to StatusText. The collections keep whatever an
            // earlier step had already written.
            StatusText = $"分析失败: {ex.Message}";
        }
        finally
        {
            // Runs on success and on failure alike, so the loading indicator is always cleared.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Returns the first camp, in dictionary order, that has any keyword contained in the broker
    /// name. A broker that fits several camps therefore belongs only to that first one.
    /// </summary>
    private string? MatchCamp(string brokerName)
    {
        if (string.IsNullOrEmpty(brokerName)) return null;
        foreach (var kv in _campDefinitions)
        {
            foreach (var keyword in kv.Value)
            {
                // The match is a case-insensitive substring test. An empty keyword would match
                // every non-empty broker name.
                if (brokerName.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                    return kv.Key;
            }
        }
        return null;
    }

    private static string ExtractProductCode(string symbol)
    {
        // Symbols that are null or empty all group under the single code "?".
        if (string.IsNullOrEmpty(symbol)) return "?";
        var m = ProductCodeRegex.Match(symbol);
        // Leading letters are uppercased so that both "rb2605" and "RB2610" group as "RB". A
        // symbol that does not start with a letter is returned whole.
        return m.Success ? m.Groups[1].Value.ToUpper() : symbol;
    }

    /// <summary>Chinese name lookup for display.</summary>
    private static string GetProductChineseName(string code) => code switch
    {
        "RB" => "螺纹钢", "HC" => "热卷", "I" => "铁矿石", "J" => "焦炭", "JM" => "焦煤",
        "ZC" => "动力煤", "SF" => "硅铁", "SM" => "锰硅", "FG" => "玻璃", "SA" => "纯碱",
        "UR" => "尿素", "MA" => "甲醇", "TA" => "PTA", "EG" => "乙二醇", "PF" => "短纤",
        "V" => "PVC", "PP" => "聚丙烯", "L" => "聚乙烯", "EB" => "苯乙烯",
        "RU" => "橡胶", "NR" => "20号胶", "BU" => "沥青", "FU" => "燃料油", "SC" => "原油",
        "AU" => "黄金", "AG" => "白银", "CU" => "铜", "AL" => "铝", "ZN" => "锌", "PB" => "铅", "NI" => "镍", "SN" => "锡", "SS" => "不锈钢", "SP" => "纸浆",
        "PG" => "液化气", "LH" => "生猪", "JD" => "鸡蛋", "C" => "玉米", "CS" => "淀粉",
        "M" => "豆粕", "Y" => "豆油", "P" => "棕榈油", "OI" => "菜油", "RM" => "菜粕", "RS" => "菜籽",
        "CF" => "棉花", "SR" => "白糖", "AP" => "苹果", "CJ" => "红枣",
        "IF" => "沪深300", "IH" => "上证50", "IC" => "中证500",
        "T" => "国债10年", "TF" => "国债5年", "TS" => "国债2年",
        _ => code
    };

    /// <summary>Aggregate records into camp-product rows for a given record set.</summary>
    private List<CampCardRow> AggregateRecords(List<FutHoldingRecord> records)
    {
        // Filter to the most recent date in the dataset
        if (records.Count == 0) return new List<CampCardRow>();
        // Each record set shrinks to its newest trade date. In comparison mode each period is
        // therefore represented by its own last day only.
        var latestDate = records.Max(r => r.TradeDate);
        var latestRecords = records.Where(r => r.TradeDate == latestDate).ToList();

        // Keys pair the camp with the product code, so several contract months of one product,
        // such as rb2605 and rb2610, add into one row.
        var campProductMap = new Dictionary<(string camp, string product), (long longChg, long shortChg)>();
        var campProductBrokers = new Dictionary<(string camp, string product), HashSet<string>>();
        foreach (var r in latestRecords)
        {
            var camp = MatchCamp(r.Broker);
            if (camp == null) continue;
            var product = ExtractProductCode(r.Symbol);
            var key = (camp, product);
            if (!campProductMap.ContainsKey(key))
                campProductMap[key] = (0, 0);
            var (prevLong, prevShort) = campProductMap[key];
            // A missing change value counts as zero rather than skipping the record.
            campProductMap[key] = (prevLong + (r.LongChg ?? 0), prevShort + (r.ShortChg ?? 0));
            if (!campProductBrokers.ContainsKey(key))
                campProductBrokers[key] = new HashSet<string>();
            // The set collects distinct broker names, so one broker with several contract months
            // is counted once in BrokerCount.
            campProductBrokers[key].Add(r.Broker);
        }

        return campProductMap.Select(kv =>
        {
            // Both maps receive the same keys in the loop, so a set is present here; the fallback
            // only guards the null case.
            campProductBrokers.TryGetValue(kv.Key, out var brokerSet);
            brokerSet ??= new HashSet<string>();
            return new CampCardRow
            {
                CampName = kv.Key.camp,
                ProductCode = kv.Key.product,
                ProductName = GetProductChineseName(kv.Key.product),
                LongChg = kv.Value.Item1,
                ShortChg = kv.Value.Item2,
                BrokerCount = brokerSet.Count,
                BrokerNames = string.Join(", ", brokerSet),
            };
        }).ToList();
    }

    /// <summary>Populate camp card collections for single-date mode.</summary>
    private void PopulateCards(List<FutHoldingRecord> records)
    {
        // Single mode shows the raw aggregated rows with no comparison.
        var aggregated = AggregateRecords(records);
        DistributeToCamps(aggregated);
    }

    /// <summary>Populate camp card collections for DoD/WoW comparison mode.
    /// Computes delta = period1 - period2.</summary>
    private void PopulateCardsWithComparison(List<FutHoldingRecord> records1,
        List<FutHoldingRecord> records2, string p1Label, string p2Label)
    {
        // The rows are fresh objects from AggregateRecords, so overwriting them below changes no
        // state kept elsewhere.
        var aggregated1 = AggregateRecords(records1);
        var aggregated2 = AggregateRecords(records2);

        // Build lookup by (camp, product) for period 2
        var p2Lookup = aggregated2.ToDictionary(r => (r.CampName, r.ProductCode));

        // Compute deltas: period1 - period2
        var deltaRows = aggregated1.Select(row1 =>
        {
            var key = (row1.CampName, row1.ProductCode);
            if (p2Lookup.TryGetValue(key, out var row2))
            {
                // For example, a period-1 long of 5000 against a period-2 long of 3000 becomes
                // 2000. A row found only in period 1 keeps its raw values.
                row1.LongChg = row1.LongChg - row2.LongChg;
                row1.ShortChg = row1.ShortChg - row2.ShortChg;
            }
            return row1;
        }).ToList();

        // Also include products that appear only in period2.
        // For DoD/WoW: a product closed in recent period should still appear with negative delta.
        var onlyInP2 = aggregated2
            .Where(r2 => !aggregated1.Any(r1 => r1.CampName == r2.CampName && r1.ProductCode == r2.ProductCode))
            .Select(r2 =>
            {
                // A row found only in period 2 is compared against zero, so a period-2 long of
                // 4000 becomes -4000.
                r2.LongChg = -r2.LongChg;
                r2.ShortChg = -r2.ShortChg;
                return r2;
            }).ToList();

        deltaRows.AddRange(onlyInP2);

        DistributeToCamps(deltaRows);
    }

    private void DistributeToCamps(List<CampCardRow> allRows)
    {
        // Clearing all three first keeps a camp with no rows in this run from showing the previous
        // run's cards.
        InstitutionProducts.Clear();
        FamilyProducts.Clear();
        ForeignProducts.Clear();

        foreach (var row in allRows)
        {
            // Rows whose camp name is none of the three labels are not shown and are left out of
            // _fullRows.
            switch (row.CampName)
            {
                case "五大机构": InstitutionProducts.Add(row); break;
                case "五大家人": FamilyProducts.Add(row); break;
                case "外资":    ForeignProducts.Add(row); break;
            }
        }

        // The full lists are captured before trimming; ApplySortAndRatios ranks from these
        // snapshots.
        _fullRows[InstitutionProducts] = InstitutionProducts.ToList();
        _fullRows[FamilyProducts] = FamilyProducts.ToList();
        _fullRows[ForeignProducts] = ForeignProducts.ToList();
        ApplySortAndRatios(InstitutionProducts);
        ApplySortAndRatios(FamilyProducts);
        ApplySortAndRatios(ForeignProducts);
    }

    /// <summary>Sort by |net| descending, then compute
    /// proportional fill bars based on LongChg/ShortChg relative to max.</summary>
    private void ApplySortAndRatios(ObservableCollection<CampCardRow> rows)
    {
        // An empty collection returns early, and _fullRows already holds an empty list for it.
        if (rows.Count == 0) return;

        // Sort by absolute net change descending
        var sorted = (_fullRows.TryGetValue(rows, out var all) ? all : rows.ToList())
            .OrderByDescending(r => r.AbsNetChg).ToList();
        // The sorted list is built before clearing, because it may come straight from the
        // collection's own items when no snapshot exists.
        rows.Clear();

        // Apply Top N filter (sorted already by |net| desc)
        int rank = 1, count = 0;
        // With Top N at 0 the limit becomes int.MaxValue, so every row is kept.
        int maxCount = SelectedTopN > 0 ? SelectedTopN : int.MaxValue;
        foreach (var row in sorted)
        {
            // Rows past the limit are left out here; _fullRows keeps them for a larger TopN.
            if (count >= maxCount) break;
            // Ranks restart at 1 on each pass, so widening or narrowing Top N renumbers the rows.
            row.RankNo = rank++;
            rows.Add(row);
            count++;
        }

        // This is reached only if the limit allowed no rows at all.
        if (rows.Count == 0) return;

        // Bars are scaled against the largest long or short among the displayed rows only. With
        // maxLong 5000 and maxShort 2000, a long of 2500 fills 50.
        var maxLong = rows.Max(r => r.LongChg);
        var maxShort = rows.Max(r => r.ShortChg);
        var maxVal = Math.Max(maxLong, maxShort);
        // With no positive long or short, the ratios are left as they were.
        if (maxVal <= 0) return;

        foreach (var row in rows)
        {
            row.LongFillRatio = (double)row.LongChg / maxVal * 100;
            row.ShortFillRatio = (double)row.ShortChg / maxVal * 100;
        }
    }

    /// <summary>Reapply Top N filter to existing data without re-querying (used by TopN ComboBox change).</summary>
    private void ReapplyFilters()
    {
        // Before the first successful analysis there is nothing to re-rank, and the snapshots may
        // be missing.
        if (!HasData) return;
        ApplySortAndRatios(InstitutionProducts);
        ApplySortAndRatios(FamilyProducts);
        ApplySortAndRatios(ForeignProducts);
    }

    /// <summary>Compute disagreement products: products where different camps have conflicting net directions.</summary>
    private void ComputeDisagreement()
    {
        // The disagreement list is rebuilt from scratch on every analysis.
        DisagreedProducts.Clear();
        // Collect all unique product codes across all three camps
        var allCodes = new HashSet<string>();
        // Codes are gathered from the three displayed collections, so this pass sees only rows
        // that survived the Top N trim.
        foreach (var r in InstitutionProducts) allCodes.Add(r.ProductCode);
        foreach (var r in FamilyProducts) allCodes.Add(r.ProductCode);
        foreach (var r in ForeignProducts) allCodes.Add(r.ProductCode);

        foreach (var code in allCodes)
        {
            // Find each camp's net direction for this product
            var institutionDir = InstitutionProducts.FirstOrDefault(r => r.ProductCode == code)?.NetDirectionText;
            var familyDir = FamilyProducts.FirstOrDefault(r => r.ProductCode == code)?.NetDirectionText;
            var foreignDir = ForeignProducts.FirstOrDefault(r => r.ProductCode == code)?.NetDirectionText;

            var directions = new[] { institutionDir, familyDir, foreignDir }
                .Where(d => d != null && d != "=").ToList();
            // Each camp has at most one row per product, because aggregation keys on camp and
            // product.
            var uniqueDirs = directions.Distinct().ToList();

            // For example, institution "多", family "空" and foreign absent give two distinct
            // directions, so the row is added with ForeignDir "-". The pairs "多" with "=" and "多"
            // with "多" are not added.
            if (uniqueDirs.Count > 1)
            {
                // At least 2 camps have different non-zero directions = disagreement
                DisagreedProducts.Add(new DisagreedProductRow
                {
                    ProductCode = code,
                    ProductName = GetProductChineseName(code),
                    InstitutionDir = institutionDir ?? "-",
                    FamilyDir = familyDir ?? "-",
                    ForeignDir = foreignDir ?? "-",
                });
            }
        }

        // Both values feed the summary note built in AnalyzeAsync.
        HasDisagreement = DisagreedProducts.Count > 0;
        DisagreedProductsCount = DisagreedProducts.Count;
    }
}

/// <summary>
/// A camp with its broker keywords, for the camp settings editor.
/// </summary>
public class CampSettingItem : BindableBase
{
    /// <summary>
    /// Each setter raises change notification through SetProperty only when the value actually
    /// differs.
    /// </summary>
    private string _campName = "";
    public string CampName
    {
        get => _campName;
        set => SetProperty(ref _campName, value);
    }

    /// <summary>
    /// The collection instance is fixed, so bindings stay attached and only its items change.
    /// </summary>
    public ObservableCollection<string> Keywords { get; } = new();

    private string _newKeyword = "";
    public string NewKeyword
    {
        get => _newKeyword;
        set => SetProperty(ref _newKeyword, value);
    }
}
