/*
 * Shows a heatmap of contracts that drills down from sector to product to contract. RefreshAsync
 * loads the full item list once. Rebuild filters and groups it for the current level into
 * DisplayBlocks, and LayoutBlocks then gives each block a rectangle in proportion to its contract
 * count. _currentSector and _currentProduct are the drill state: selecting a block sets one of
 * them, and Back clears them innermost first. The view redraws when DisplayBlocksReady fires,
 * which happens after every rebuild and every resize.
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

/// <summary>
/// 期货涨跌热力图视图模型（板块 → 品种 → 合约三层下钻，squarified treemap 切分，面积 = 合约数）。
/// </summary>
public class HeatmapViewModel : BindableBase
{
    private static readonly ILogger _logger = LogManager.CreateLogger("Heatmap");
    private readonly IVolatilityHeatmapService _service;
    /// <summary>
    /// The full item list from the last load. Every level is recomputed from it, so drilling down
    /// or going back never calls the service.
    /// </summary>
    private List<HeatmapItem> _items = new();

    // 当前下钻层级：都为 null = 板块层
    private string? _currentSector;
    private string? _currentProduct;

    /// <summary>
    /// Used until the view reports its real size through SetLayoutSize.
    /// </summary>
    private double _layoutW = 800;
    private double _layoutH = 600;

    /// <summary>色块需要重画时触发（加载 / 下钻 / 尺寸变化）。</summary>
    public event Action? DisplayBlocksReady;

    public ObservableCollection<DisplayBlock> DisplayBlocks { get; } = new();

    private string _titleText = "期货热力图";
    public string TitleText { get => _titleText; set => SetProperty(ref _titleText, value); }

    private string _statusText = "正在加载数据...";
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    private bool _isLoading;
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    private bool _hasDrillDown;
    public bool HasDrillDown { get => _hasDrillDown; set => SetProperty(ref _hasDrillDown, value); }

    public ICommand SelectBlockCommand { get; }
    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand BackCommand { get; }

    public HeatmapViewModel(IVolatilityHeatmapService service)
    {
        _service = service;
        SelectBlockCommand = new DelegateCommand<DisplayBlock>(OnSelectBlock);
        RefreshCommand = new DelegateCommand(async () => await RefreshAsync());
        BackCommand = new DelegateCommand(OnBack);
        _ = RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // A refresh asked for while one is already running is ignored rather than queued.
        if (IsLoading) return;
        try
        {
            IsLoading = true;
            StatusText = "正在加载数据...";
            _items = await _service.GetHeatmapDataAsync();
            // A refresh returns to the sector level, because the new data may no longer contain
            // the sector or product being viewed.
            _currentSector = null;
            _currentProduct = null;
            StatusText = _items.Count == 0
                ? "暂无数据（请先确认期货行情已采集）"
                : $"共 {_items.Count} 个合约 · 点击色块逐级下钻：板块 → 品种 → 合约";
            Rebuild();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "加载失败: {Msg}", ex.Message);
            // On failure the old items are dropped, so the map is emptied rather than left showing
            // stale tiles.
            _items = new();
            StatusText = "加载失败: " + ex.Message;
            Rebuild();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>按当前层级重建色块并布局。</summary>
    private void Rebuild()
    {
        DisplayBlocks.Clear();
        // Back is available at both the product and the contract level, because the sector is set
        // at either one.
        HasDrillDown = _currentSector != null;
        if (_currentProduct != null)
        {
            TitleText = $"{_currentSector} · {_currentProduct} · 合约";
            // Contract tiles show each item's own change and colour strength, unlike the averaged
            // upper levels.
            foreach (var i in _items.Where(i => i.Sector == _currentSector && i.ProductId == _currentProduct))
                DisplayBlocks.Add(new DisplayBlock
                {
                    Id = $"contract:{i.Id}", Label = i.Symbol, Tooltip = i.Tooltip,
                    ChangeRate = i.ChangeRate, ColorStrength = i.ColorStrength, Weight = i.ContractCount
                });
        }
        else if (_currentSector != null)
        {
            TitleText = $"{_currentSector} · 品种";
            // The product tiles of one sector; for example, a group of 3 items gets the sub-label
            // "3 合约".
            foreach (var g in _items.Where(i => i.Sector == _currentSector).GroupBy(i => i.ProductId))
                DisplayBlocks.Add(Aggregate($"product:{g.Key}", g.Key, $"{g.Count()} 合约", g.ToList()));
        }
        else
        {
            TitleText = "期货热力图";
            // The sub-label counts distinct products in the sector, while the tile's weight counts
            // its contracts.
            foreach (var g in _items.GroupBy(i => i.Sector))
                DisplayBlocks.Add(Aggregate($"sector:{g.Key}", g.Key, $"{g.Select(i => i.ProductId).Distinct().Count()} 品种", g.ToList()));
        }
        LayoutBlocks();
        DisplayBlocksReady?.Invoke();
    }

    /// <summary>上层色块取下属合约的平均涨跌幅，色阶与服务同规则（每 1% 计 10，封顶 100）。</summary>
    private static DisplayBlock Aggregate(string id, string label, string subLabel, List<HeatmapItem> items)
    {
        // Plain mean over the items, each counted once whatever its contract count. For example,
        // changes of 1.2, 3.4 and -0.5 average 1.366…, which rounds to 1.37, giving a strength of
        // 13.7; an average of -12 gives 120, capped to 100.
        var avg = Math.Round(items.Average(i => i.ChangeRate), 2);
        return new DisplayBlock
        {
            Id = id, Label = label, SubLabel = subLabel,
            Tooltip = $"{label}\n{subLabel}\n平均涨跌幅: {avg:F2}%",
            ChangeRate = avg, ColorStrength = Math.Min(Math.Abs(avg) * 10, 100),
            Weight = items.Sum(i => i.ContractCount)
        };
    }

    /// <summary>容器尺寸变化时由视图调用。</summary>
    public void SetLayoutSize(double w, double h)
    {
        _layoutW = w;
        _layoutH = h;
        LayoutBlocks();
        DisplayBlocksReady?.Invoke();
    }

    private void LayoutBlocks()
    {
        // An empty level leaves nothing to lay out; DisplayBlocksReady still fires, so the view
        // clears its old tiles.
        if (DisplayBlocks.Count == 0) return;
        // Weights are raised to at least 1, so a block with zero contracts still gets an area. The
        // area is at least 50 by 50, so a collapsed container still yields rectangles.
        var layout = TreemapHelper.Squarify(
            DisplayBlocks.Select(b => (b.Id, Math.Max(b.Weight, 1.0))).ToList(),
            Math.Max(_layoutW, 50), Math.Max(_layoutH, 50));
        // Blocks are matched to layout results by Id, so this depends on every Id on one level
        // being distinct.
        var dict = DisplayBlocks.ToDictionary(b => b.Id);
        foreach (var r in layout)
        {
            // A result whose Id matches no block is skipped.
            if (!dict.TryGetValue(r.Id, out var b)) continue;
            b.X = r.X;
            b.Y = r.Y;
            b.Width = r.Width;
            b.Height = r.Height;
        }
    }

    /// <summary>下钻：板块 → 品种 → 合约；合约层不再下钻。</summary>
    private void OnSelectBlock(DisplayBlock? block)
    {
        if (block == null) return;
        // Each prefix is only honoured at the level that shows it, so a click on a contract tile,
        // or a stale click from another level, does nothing.
        if (_currentSector == null && block.Id.StartsWith("sector:"))
        {
            // Strips the prefix to get the key back; a block with Id "sector:X" sets the sector to
            // "X", the same value the items are grouped and filtered on.
            _currentSector = block.Id["sector:".Length..];
            StatusText = "点击品种查看各合约";
            Rebuild();
        }
        else if (_currentProduct == null && block.Id.StartsWith("product:"))
        {
            _currentProduct = block.Id["product:".Length..];
            StatusText = "已到最细粒度（合约），点击「返回」逐级回退";
            Rebuild();
        }
    }

    private void OnBack()
    {
        // Goes up one level at a time. At the top nothing changes and the map is not rebuilt.
        if (_currentProduct != null)
            _currentProduct = null;
        else if (_currentSector != null)
            _currentSector = null;
        else
            return;
        StatusText = "点击色块逐级下钻：板块 → 品种 → 合约";
        Rebuild();
    }
}
