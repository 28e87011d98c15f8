/*
 * Loads sector data from the volatility service and shows one level at a time (sectors, one
 * sector's products, or one product's months) as treemap blocks in DisplayBlocks. The two cursor
 * fields _currentSector and _currentProduct record the level, and select, back and refresh move
 * them. Each Build method clears the blocks, adds one per item with its aggregated ΔIV, IV and
 * open interest, then calls LayoutBlocks for positions and colour strength and raises
 * DisplayBlocksReady. Resizing and the area toggle only re-run the layout; the colour toggle
 * rebuilds, because each block's metric and text depend on the mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;

namespace Futures.Module.Options.ViewModels;

/// <summary>期权热力图视图模型（板块 → 品种 → 合约月三层，squarified treemap 切分）。</summary>
public class OptionsHeatmapViewModel : BindableBase
{
    private readonly IVolatilityCloudService _service;
    /// <summary>
    /// Holds the last successful load; it stays null until the first load completes, so selecting a
    /// sector before then does nothing.
    /// </summary>
    private List<VolatilityCloudSector>? _sectors;

    // 当前下钻层级：null = 板块层，非 null = 对应层
    private VolatilityCloudSector? _currentSector;
    /// <summary>
    /// Both cursors null means the sector level; only a sector set means the product level; both
    /// set means the month level.
    /// </summary>
    private VolatilityCloudProduct? _currentProduct;

    /// <summary>
    /// OnToggleColorMode cycles this through the underlying values 0, 1 and 2, and each block
    /// copies it as an int.
    /// </summary>
    private HeatmapColorMode _colorMode = HeatmapColorMode.DeltaIv;
    private bool _isLoading;
    private bool _hasDrillDown;

    /// <summary>强制所有 Block 重画的事件（数据加载 / 下钻命令 / 颜色变化）。</summary>
    public event Action? DisplayBlocksReady;

    // 显示的 Block 列表
    public ObservableCollection<OptionsHeatmapBlock> DisplayBlocks { get; } = new();

    // 标题文本
    private string _titleText = "期权热力图";
    public string TitleText
    {
        get => _titleText;
        set => SetProperty(ref _titleText, value);
    }

    // 状态文本
    private string _statusText = "正在加载数据...";
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    // 加载状态
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    // 是否有下钻
    public bool HasDrillDown
    {
        get => _hasDrillDown;
        set => SetProperty(ref _hasDrillDown, value);
    }

    // 颜色模式按钮文本
    private string _colorBtnText = "颜色：ΔIV";
    public string ColorBtnText
    {
        get => _colorBtnText;
        set => SetProperty(ref _colorBtnText, value);
    }

    // 面积模式按钮文本
    private string _areaBtnText = "面积：持仓量";
    public string AreaBtnText
    {
        get => _areaBtnText;
        set => SetProperty(ref _areaBtnText, value);
    }

    // 命令
    public ICommand SelectBlockCommand { get; }
    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand BackCommand { get; }
    public DelegateCommand ToggleColorModeCommand { get; }
    public DelegateCommand ToggleAreaCommand { get; }

    // 面积模式
    private bool _areaByOi = true;

    // 最近一次布局使用的容器尺寸（供 SetLayoutSize 增量重排）
    private double _layoutW = 800;
    /// <summary>
    /// Used until the view reports its size through SetLayoutSize.
    /// </summary>
    private double _layoutH = 600;

    /// <summary>
    /// The constructor starts the first load without awaiting it; RefreshAsync catches its own
    /// exceptions and reports them through StatusText.
    /// </summary>
    public OptionsHeatmapViewModel(IVolatilityCloudService service)
    {
        _service = service;

        SelectBlockCommand = new DelegateCommand<OptionsHeatmapBlock>(OnSelectBlock);
        RefreshCommand = new DelegateCommand(async () => await RefreshAsync());
        BackCommand = new DelegateCommand(OnBack);
        ToggleColorModeCommand = new DelegateCommand(OnToggleColorMode);
        ToggleAreaCommand = new DelegateCommand(OnToggleArea);

        // 初始加载
        _ = RefreshAsync();
    }

    // ==== 数据加载 ====
    private async Task RefreshAsync()
    {
        // A refresh requested while one is running is dropped, not queued.
        if (IsLoading) return;
        try
        {
            IsLoading = true;
            StatusText = "正在加载数据...";

            var pageData = await _service.GetCloudDataAsync();
            _sectors = pageData;
            // The new data replaces every sector and product object, so the drill-down resets to
            // the sector level instead of keeping references into the old data.
            _currentSector = null;
            _currentProduct = null;
            HasDrillDown = false;
            TitleText = "期权热力图";

            // With no sector holding any product with data, the view is still told to redraw so
            // that it shows an empty map.
            if (pageData.Count == 0 ||
                pageData.All(s => !s.Products.Any(p => p.HasData)))
            {
                DisplayBlocks.Clear();
                StatusText = "暂无数据（请先确认期权行情已采集）";
                DisplayBlocksReady?.Invoke();
                return;
            }

            StatusText = "点击色块逐级下钻：板块 → 品种 → 合约月";
            BuildSectorBlocks();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "加载失败: {Msg}", ex.Message);
            DisplayBlocks.Clear();
            StatusText = "加载失败";
            DisplayBlocksReady?.Invoke();
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ==== 构建三层 Block ====
    private void BuildSectorBlocks()
    {
        DisplayBlocks.Clear();
        if (_sectors == null) return;

        foreach (var sector in _sectors)
        {
            // Products without data are skipped, and a sector with none of them gets no block at
            // all.
            var slist = sector.Products.Where(p => p.HasData).ToList();
            if (slist.Count == 0) continue;

            var (dIv, iv, oi, _, _) = AggregateProducts(slist);
            DisplayBlocks.Add(new OptionsHeatmapBlock
            {
                Id = $"sector:{sector.SectorName}",
                Label = sector.SectorName,
                SubLabel = $"{slist.Count} 品种",
                Weight = oi,
                ChangeRate = MetricOf(dIv, iv, oi),
                ColorMode = (int)_colorMode,
                ValueText = MetricText(dIv, iv, oi),
                Tooltip = BuildSectorTooltip(sector, slist.Count, dIv, iv, oi),
            });
        }
        // Layout must follow the whole loop, because colour strength is normalised over every
        // block at this level.
        LayoutBlocks();
        DisplayBlocksReady?.Invoke();
    }

    private void BuildProductBlocks()
    {
        DisplayBlocks.Clear();
        // Returns after clearing without raising DisplayBlocksReady, so the view is not told to
        // redraw.
        if (_currentSector == null) return;

        foreach (var product in _currentSector.Products.Where(p => p.HasData))
        {
            var (dIv, iv, oi, _, _) = AggregateProduct(product);
            var monthCount = product.Months.Count;
            DisplayBlocks.Add(new OptionsHeatmapBlock
            {
                Id = $"product:{product.ProductId}",
                Label = product.DisplayName,
                SubLabel = $"{monthCount} 月",
                Weight = oi,
                ChangeRate = MetricOf(dIv, iv, oi),
                ColorMode = (int)_colorMode,
                ValueText = MetricText(dIv, iv, oi),
                Tooltip = BuildProductTooltip(product, dIv, iv, oi),
            });
        }
        LayoutBlocks();
        DisplayBlocksReady?.Invoke();
    }

    private void BuildMonthBlocks()
    {
        DisplayBlocks.Clear();
        if (_currentProduct == null) return;

        // Unlike the upper levels, months are not filtered, so a month with no values still gets a
        // block whose text is empty and whose strength is 0.
        foreach (var month in _currentProduct.Months)
        {
            var (dIv, iv, oi, _, _) = AggregateMonth(month);
            DisplayBlocks.Add(new OptionsHeatmapBlock
            {
                Id = $"month:{_currentProduct.ProductId}:{month.ContractMonth}",
                Label = month.ContractMonth,
                SubLabel = month.Skew != null ? $"Skew {month.Skew:+#.##;-#.##;0}" : null,
                Weight = oi,
                ChangeRate = MetricOf(dIv, iv, oi),
                ColorMode = (int)_colorMode,
                ValueText = MetricText(dIv, iv, oi),
                Tooltip = BuildMonthTooltip(_currentProduct, month, dIv, iv, oi),
            });
        }
        LayoutBlocks();
        DisplayBlocksReady?.Invoke();
    }

    /// <summary>容器尺寸变化时由控件调用</summary>
    public void SetLayoutSize(double w, double h)
    {
        _layoutW = w;
        _layoutH = h;
        // Reuses the current blocks; only positions and strengths are recomputed.
        LayoutBlocks();
        DisplayBlocksReady?.Invoke();
    }

    /// <summary>squarified treemap 布局。</summary>
    private void LayoutBlocks()
    {
        if (DisplayBlocks.Count == 0) return;

        // In area-by-OI mode the value is floored at 0.001, so a block with zero open interest
        // still gets a positive value, only a sliver beside blocks with thousands; in equal mode
        // every block weighs 1.
        var items = DisplayBlocks.Select(b => (id: b.Id,
            v: _areaByOi ? Math.Max(b.Weight, 0.001) : 1.0)).ToList();

        // Sizes below 50 are raised to 50 before the treemap is cut.
        var layout = Futures.Core.Models.TreemapHelper.Squarify(items, Math.Max(_layoutW, 50), Math.Max(_layoutH, 50));
        if (layout.Count == 0) return;

        // 准备颜色强度参数
        double maxAbsVal = 0, minVal = double.MaxValue, maxVal = double.MinValue;
        foreach (var b in DisplayBlocks)
        {
            if (double.IsNaN(b.ChangeRate)) continue;
            maxAbsVal = Math.Max(maxAbsVal, Math.Abs(b.ChangeRate));
            minVal = Math.Min(minVal, b.ChangeRate);
            maxVal = Math.Max(maxVal, b.ChangeRate);
        }

        // Block Ids must be unique here; ToDictionary throws on a repeated Id, such as two sectors
        // with the same name.
        var dict = DisplayBlocks.ToDictionary(b => b.Id);
        foreach (var item in layout)
        {
            // Layout entries with no matching block are skipped, and a block missing from the
            // layout keeps its previous rectangle.
            if (!dict.TryGetValue(item.Id, out var b)) continue;
            b.X = item.X;
            b.Y = item.Y;
            b.Width = item.Width;
            b.Height = item.Height;
            b.ColorStrength = ComputeStrength(b, maxAbsVal, minVal, maxVal);
        }
    }

    private double ComputeStrength(OptionsHeatmapBlock block, double maxAbs, double minVal, double maxVal)
    {
        // An empty ValueText means the ΔIV or IV metric was NaN, so the block gets no colour
        // strength.
        if (string.IsNullOrEmpty(block.ValueText)) return 0;
        switch (_colorMode)
        {
            case HeatmapColorMode.DeltaIv:
                // Diverging scale by magnitude: with ΔIV values -2 and 1, maxAbs is 2, so they get
                // 100 and 50; the sign stays in ChangeRate.
                return maxAbs > 0 ? 100.0 * Math.Abs(block.ChangeRate) / maxAbs : 0;
            case HeatmapColorMode.IvLevel:
                // Min-max scaling: IV values 20, 25 and 30 give 0, 50 and 100; if all are equal,
                // every block gets 0.
                return maxVal > minVal ? 100.0 * (block.ChangeRate - minVal) / (maxVal - minVal) : 0;
            case HeatmapColorMode.OpenInterest:
                // Scaled from zero against the largest open interest: 5000 against a maximum of
                // 20000 gives 25.
                return maxVal > 0 ? 100.0 * block.ChangeRate / maxVal : 0;
            default:
                return 0;
        }
    }

    // ==== 统一指标提取 ====
    private double MetricOf(double deltaIv, double iv, double oi)
    {
        return _colorMode switch
        {
            HeatmapColorMode.DeltaIv => deltaIv,
            HeatmapColorMode.IvLevel => iv,
            HeatmapColorMode.OpenInterest => oi,
            _ => 0,
        };
    }

    private string MetricText(double deltaIv, double iv, double oi)
    {
        return _colorMode switch
        {
            HeatmapColorMode.DeltaIv => double.IsNaN(deltaIv) ? "" : $"Δ {(deltaIv >= 0 ? "+" : "")}{deltaIv:0.00}",
            HeatmapColorMode.IvLevel => double.IsNaN(iv) ? "" : $"IV {iv:0.0}",
            HeatmapColorMode.OpenInterest => oi >= 10000 ? $"持仓 {oi / 10000.0:0.0}万" : $"持仓 {oi:N0}",
            _ => "",
        };
    }

    // ==== 聚合计算 ====
    private static (double deltaIv, double iv, long oi, int count, int ivCount) AggregateProducts(IEnumerable<VolatilityCloudProduct> products)
    {
        // Recombines per-product means into one mean over all cells by weighting each mean by its
        // own count: means 2 over 3 cells and -1 over 1 cell give (6 - 1) / 4 = 1.25.
        double d = 0, v = 0;
        int c = 0, vc = 0;
        long o = 0;
        foreach (var p in products)
        {
            var (dd, dv, po, pc, pvc) = AggregateProduct(p);
            o += po; c += pc; vc += pvc;
            // A NaN mean only occurs with count 0, but NaN times 0 is still NaN, so it must be
            // skipped or it would spoil the sum.
            if (!double.IsNaN(dd)) d += dd * pc;
            if (!double.IsNaN(dv)) v += dv * pvc;
        }
        return (c > 0 ? d / c : double.NaN,
                vc > 0 ? v / vc : double.NaN, o, c, vc);
    }

    /// <summary>
    /// Same count-weighted recombination as AggregateProducts, one level down from months to a
    /// product.
    /// </summary>
    private static (double deltaIv, double iv, long oi, int count, int ivCount) AggregateProduct(VolatilityCloudProduct product)
    {
        double d = 0, v = 0; int c = 0, vc = 0; long o = 0;
        foreach (var m in product.Months)
        {
            var (dd, dv, mo, mc, mvc) = AggregateMonth(m);
            o += mo; c += mc; vc += mvc;
            if (!double.IsNaN(dd)) d += dd * mc;
            if (!double.IsNaN(dv)) v += dv * mvc;
        }
        return (c > 0 ? d / c : double.NaN,
                vc > 0 ? v / vc : double.NaN, o, c, vc);
    }

    /// <summary>
    /// Open interest is summed over every cell, while ΔIV and IV are plain means over only the
    /// cells where each is present, each with its own count.
    /// </summary>
    private static (double deltaIv, double iv, long oi, int count, int ivCount) AggregateMonth(VolatilityCloudMonth month)
    {
        double d = 0, v = 0;
        int c = 0, vc = 0;
        long oi = 0;
        foreach (var cell in month.Cells)
        {
            oi += cell.OpenInterest;
            if (cell.DeltaIv != null)
            {
                d += (double)cell.DeltaIv.Value;
                c++;
            }
            if (cell.IvToday != null)
            {
                v += (double)cell.IvToday.Value;
                vc++;
            }
        }
        return (c > 0 ? d / c : double.NaN,
                vc > 0 ? v / vc : double.NaN, oi, c, vc);
    }

    // ==== Tooltip ====
    private static string BuildSectorTooltip(VolatilityCloudSector s, int productCount, double deltaIv, double iv, long oi)
    {
        return $"{s.SectorName}\n" +
               $"品种 {productCount} 个\n" +
               $"ΔIV {FmtDelta(deltaIv)} · IV {FmtIv(iv)}\n" +
               $"总持仓 {FmtOi(oi)}";
    }

    private static string BuildProductTooltip(VolatilityCloudProduct p, double deltaIv, double iv, long oi)
    {
        return $"{p.DisplayName}\n" +
               $"期货 {p.FuturesPrice:N2} ({p.FuturesChangePercent:+0.00;-0.00;0.00}%)\n" +
               $"合约月 {p.Months.Count} 个\n" +
               $"ΔIV {FmtDelta(deltaIv)} · IV {FmtIv(iv)}\n" +
               $"总持仓 {FmtOi(oi)}";
    }

    private static string BuildMonthTooltip(VolatilityCloudProduct p, VolatilityCloudMonth m, double deltaIv, double iv, long oi)
    {
        return $"{p.DisplayName} {m.ContractMonth}\n" +
               $"Skew {FmtDelta(m.Skew)}\n" +
               $"ΔIV {FmtDelta(deltaIv)} · IV {FmtIv(iv)}\n" +
               $"持仓 {FmtOi(oi)}";
    }

    /// <summary>
    /// The double overload shows NaN and null as "--"; the decimal overload handles null only,
    /// since decimal has no NaN.
    /// </summary>
    private static string FmtDelta(double? v)
        => v == null || double.IsNaN(v.Value) ? "--" : (v.Value >= 0 ? "+" : "") + $"{v.Value:0.00}";
    private static string FmtDelta(decimal? v)
        => v == null ? "--" : (v.Value >= 0 ? "+" : "") + $"{v.Value:0.00}";
    private static string FmtIv(double v)
        => double.IsNaN(v) ? "--" : $"{v:0.0}";
    /// <summary>
    /// Uses the same 10000 threshold as MetricText, so the tooltip and the block text agree.
    /// </summary>
    private static string FmtOi(long oi)
        => oi >= 10000 ? $"{oi / 10000.0:0.0}万" : oi.ToString("N0");

    /// <summary>下钻：板块 → 品种 → 合约月。</summary>
    private void OnSelectBlock(OptionsHeatmapBlock? block)
    {
        if (block == null) return;

        // The level comes from the cursors, and the Id prefix must match it; "sector:" is 7
        // characters, so [7..] leaves the exact sector name to compare.
        if (_currentProduct == null && _currentSector == null)
        {
            if (_sectors == null || !block.Id.StartsWith("sector:"))
                return;

            var sector = _sectors.FirstOrDefault(s => s.SectorName == block.Id[7..]);
            if (sector == null) return;

            _currentSector = sector;
            TitleText = $"{sector.SectorName} · 品种";
            StatusText = "点击品种查看各合约月";
            HasDrillDown = true;
            BuildProductBlocks();
            return;
        }

        if (_currentProduct == null)
        {
            if (_currentSector == null || !block.Id.StartsWith("product:"))
                return;

            // "product:" is 8 characters; the match is searched only within the selected sector.
            var product = _currentSector.Products.FirstOrDefault(p => p.ProductId == block.Id[8..]);
            if (product == null) return;

            _currentProduct = product;
            TitleText = $"{product.DisplayName} · 合约月";
            StatusText = "已到最细粒度（合约月）";
            HasDrillDown = true;
            BuildMonthBlocks();
            return;
        }

        // At the month level a click only changes the status text.
        StatusText = "已到最细粒度（合约月），点击「返回」逐级回退";
    }

    /// <summary>返回上一级。</summary>
    private void OnBack()
    {
        // Steps back one level: months to products, then products to sectors; at the sector level
        // it does nothing.
        if (_currentProduct != null)
        {
            _currentProduct = null;
            // This check guards the title only; BuildProductBlocks returns early when no sector is
            // set.
            if (_currentSector != null)
            {
                TitleText = $"{_currentSector.SectorName} · 品种";
                StatusText = "点击品种查看各合约月";
            }
            BuildProductBlocks();
            return;
        }

        if (_currentSector != null)
        {
            _currentSector = null;
            TitleText = "期权热力图";
            StatusText = "点击色块逐级下钻：板块 → 品种 → 合约月";
            HasDrillDown = false;
            BuildSectorBlocks();
        }
    }

    private void OnToggleColorMode()
    {
        // Cycles 0 → 1 → 2 → 0.
        _colorMode = (HeatmapColorMode)(((int)_colorMode + 1) % 3);
        ColorBtnText = _colorMode switch
        {
            HeatmapColorMode.DeltaIv => "颜色：ΔIV",
            HeatmapColorMode.IvLevel => "颜色：IV 水平",
            _ => "颜色：持仓量",
        };
        // A full rebuild is needed because ChangeRate, ValueText and ColorMode are fixed into each
        // block when it is built.
        if (_currentProduct != null)
            BuildMonthBlocks();
        else if (_currentSector != null)
            BuildProductBlocks();
        else
            BuildSectorBlocks();
    }

    private void OnToggleArea()
    {
        _areaByOi = !_areaByOi;
        AreaBtnText = _areaByOi ? "面积：持仓量" : "面积：等权";
        // Weights do not change with the area mode, so a relayout is enough.
        LayoutBlocks();
        DisplayBlocksReady?.Invoke();
    }

    /// <summary>
    /// Static, so every instance shares one logger under this category name.
    /// </summary>
    private static readonly ILogger _logger = LogManager.CreateLogger("OptionsHeatmap");
}
