/*
 * Draws a heatmap of colored blocks on a Canvas from the view model's DisplayBlocks, keeping one
 * Border per block id so later updates adjust existing elements instead of recreating them. On
 * load it subscribes to DisplayBlocksReady and pushes the canvas size to the view model through
 * SetLayoutSize. Each ready event restarts a 50 ms DispatcherTimer, and only the timer's tick
 * rebuilds, so a burst of events collapses into one rebuild. A rebuild removes borders whose ids
 * are gone, updates matching ones and creates new ones, and clicking a block runs
 * SelectBlockCommand. Unload detaches every handler and drops the view model reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Futures.Module.Futures.ViewModels;

namespace Futures.Module.Futures.Views;

/// <summary>
/// HeatmapView.xaml 的交互逻辑（策划案v3 Canvas增量更新）
/// 绑定 HeatmapViewModel，Canvas渲染色块
/// </summary>
public partial class HeatmapView : UserControl
{
    /// <summary>
    /// Set only in OnLoaded when DataContext is a HeatmapViewModel. Every method that uses it
    /// returns early or does nothing while it is null.
    /// </summary>
    private HeatmapViewModel? _vm;
    /// <summary>
    /// Keyed by DisplayBlock.Id and mirrors the Borders this class adds to TreemapCanvas, so a
    /// block whose id survives a rebuild keeps its element.
    /// </summary>
    private readonly Dictionary<string, Border> _blockMap = new();
    /// <summary>
    /// Holds the last size sent to SetLayoutSize. Both values start at 0, and the pushed width is
    /// at least 200, so the first UpdateCanvasSize call always pushes.
    /// </summary>
    private double _lastLayoutW;
    private double _lastLayoutH;

    public HeatmapView()
    {
        InitializeComponent();
        // The field initializer for _rebuildDebounce runs before this constructor body, so the
        // timer already exists here. The tick disables the timer before rebuilding, so it fires
        // once per scheduled burst rather than every 50 ms.
        _rebuildDebounce.Tick += (_, _) =>
        {
            _rebuildDebounce.IsEnabled = false;
            RebuildCanvas();
        };
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // DataContext is checked only on load. If it is not a HeatmapViewModel, the size handlers
        // still attach, but UpdateCanvasSize and RebuildCanvas return at once.
        if (DataContext is HeatmapViewModel vm)
        {
            _vm = vm;
            vm.DisplayBlocksReady += OnDisplayBlocksReady;
            UpdateCanvasSize();
            // This rebuilds immediately instead of through the debounce, so blocks the view model
            // already holds appear without waiting for a ready event.
            RebuildCanvas();
        }

        // SizeChanged 推送布局尺寸
        CanvasContainer.SizeChanged += OnContainerSizeChanged;
        // Handlers are attached on every Loaded and removed on Unloaded, so loading the view again
        // does not stack duplicate handlers.
        TreemapCanvas.SizeChanged += OnCanvasSizeChanged;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        CanvasContainer.SizeChanged -= OnContainerSizeChanged;
        TreemapCanvas.SizeChanged -= OnCanvasSizeChanged;
        if (_vm != null)
        {
            _vm.DisplayBlocksReady -= OnDisplayBlocksReady;
            _vm = null;
        }
    }

    private void OnContainerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Canvas 跟随容器大小
        TreemapCanvas.Width = CanvasContainer.ActualWidth;
        TreemapCanvas.Height = CanvasContainer.ActualHeight;
    }

    private void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateCanvasSize();
    }

    private void UpdateCanvasSize()
    {
        if (_vm == null) return;
        // The floors keep a canvas that has not been laid out yet usable: an actual size of 0×0
        // pushes 200×150.
        var w = Math.Max(TreemapCanvas.ActualWidth, 200);
        var h = Math.Max(TreemapCanvas.ActualHeight, 150);
        // 尺寸变化超过0.5px才推送，避免SizeChanged循环
        if (Math.Abs(_lastLayoutW - w) > 0.5 || Math.Abs(_lastLayoutH - h) > 0.5)
        {
            _lastLayoutW = w;
            _lastLayoutH = h;
            _vm.SetLayoutSize(w, h);
        }
    }

    private void OnDisplayBlocksReady()
    {
        // 防抖：50ms内多次触发只重建一次（策划案v3§4.5）
        ScheduleRebuild();
    }

    /// <summary>防抖定时器（策划案v3§4.5）</summary>
    private readonly System.Windows.Threading.DispatcherTimer _rebuildDebounce = new()
    {
        Interval = TimeSpan.FromMilliseconds(50),
        IsEnabled = false
    };

    public void ScheduleRebuild()
    {
        // Turning the timer off and on restarts its interval, so each call within 50 ms postpones
        // the rebuild. For example, calls at 0, 30 and 60 ms produce one rebuild at about 110 ms.
        _rebuildDebounce.IsEnabled = false;
        _rebuildDebounce.IsEnabled = true;
    }

    private void RebuildCanvas()
    {
        if (_vm == null) return;

        // If two blocks share an Id, the first creates a border and the second updates that same
        // border, so only one element shows, carrying the last block's data.
        var blocks = _vm.DisplayBlocks.ToList();
        var currentIds = new HashSet<string>(blocks.Select(b => b.Id));

        // 移除已不存在的色块
        var toRemove = _blockMap.Keys.Where(id => !currentIds.Contains(id)).ToList();
        foreach (var id in toRemove)
        {
            if (_blockMap.TryGetValue(id, out var border))
            {
                TreemapCanvas.Children.Remove(border);
                _blockMap.Remove(id);
            }
        }

        // 更新或新增色块
        foreach (var block in blocks)
        {
            if (_blockMap.TryGetValue(block.Id, out var existingBorder))
            {
                UpdateBlockBorder(existingBorder, block);
            }
            else
            {
                var border = CreateBlockBorder(block);
                _blockMap[block.Id] = border;
                TreemapCanvas.Children.Add(border);
            }
        }
    }

    private static void UpdateBlockBorder(Border border, DisplayBlock block)
    {
        // A 4 px minimum keeps very small blocks visible and clickable.
        border.Width = Math.Max(block.Width, 4);
        border.Height = Math.Max(block.Height, 4);
        border.Background = CalcBrush(block.ColorStrength, block.ChangeRate);
        // Replacing Tag lets the click handler read the latest block data, not the data from when
        // the border was created.
        border.Tag = block;
        border.ToolTip = block.Tooltip;
        Canvas.SetLeft(border, block.X);
        Canvas.SetTop(border, block.Y);

        // 更新内部文本
        if (border.Child is Grid grid && grid.Children.Count >= 2)
        {
            if (grid.Children[0] is StackPanel sp)
            {
                if (sp.Children.Count >= 1 && sp.Children[0] is TextBlock label)
                {
                    label.Text = block.Label;
                    label.FontSize = block.Width > 100 ? 13 : 11;
                }
                if (sp.Children.Count >= 2 && sp.Children[1] is TextBlock sub)
                {
                    sub.Text = block.SubLabel;
                }
            }
            if (grid.Children[1] is Border changeBorder && changeBorder.Child is TextBlock changeTb)
            {
                // F2 rounds to two decimals: for example, 1.236 is shown as "1.24%".
                changeTb.Text = $"{block.ChangeRate:F2}%";
                changeTb.FontSize = block.Width > 100 ? 14 : 11;
            }
        }
    }

    private Border CreateBlockBorder(DisplayBlock block)
    {
        var border = new Border
        {
            Width = Math.Max(block.Width, 4),
            Height = Math.Max(block.Height, 4),
            Background = CalcBrush(block.ColorStrength, block.ChangeRate),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Cursor = Cursors.Hand,
            Tag = block,
            ToolTip = block.Tooltip
        };

        var grid = new Grid();
        // The star row lets the info panel fill the space, and the auto row pins the change strip
        // to the bottom.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var infoPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var label = new TextBlock
        {
            Text = block.Label,
            FontSize = block.Width > 100 ? 13 : 11,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        infoPanel.Children.Add(label);

        if (!string.IsNullOrEmpty(block.SubLabel))
        {
            infoPanel.Children.Add(new TextBlock
            {
                Text = block.SubLabel,
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66)),
                HorizontalAlignment = HorizontalAlignment.Center
            });
        }
        Grid.SetRow(infoPanel, 0);
        grid.Children.Add(infoPanel);

        var changeBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF)),
            CornerRadius = new CornerRadius(0, 0, 6, 6),
            Padding = new Thickness(4, 2, 4, 2)
        };
        var changeText = new TextBlock
        {
            Text = $"{block.ChangeRate:F2}%",
            FontSize = block.Width > 100 ? 14 : 11,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(0x22, 0x22, 0x22))
        };
        changeBorder.Child = changeText;
        Grid.SetRow(changeBorder, 1);
        grid.Children.Add(changeBorder);

        border.Child = grid;
        Canvas.SetLeft(border, block.X);
        Canvas.SetTop(border, block.Y);

        // Click to open drill-down view via ViewModel command
        border.MouseLeftButtonDown += (s, e) =>
        {
            // Both Tag and _vm are read at click time, so after unload _vm is null and a click
            // does nothing.
            if (s is Border b && b.Tag is DisplayBlock db)
            {
                var vm = _vm;
                vm?.SelectBlockCommand.Execute(db);
            }
        };

        return border;
    }

    private static SolidColorBrush CalcBrush(double strength, double changeRate)
    {
        var redColors = new[]
        {
            Color.FromRgb(0xFF, 0xEB, 0xEE),
            Color.FromRgb(0xFF, 0xCD, 0xD2),
            Color.FromRgb(0xEF, 0x9A, 0x9A),
            Color.FromRgb(0xE5, 0x73, 0x73),
            Color.FromRgb(0xEF, 0x53, 0x50),
            Color.FromRgb(0xE5, 0x39, 0x35),
            Color.FromRgb(0xC6, 0x28, 0x28),
            Color.FromRgb(0xB7, 0x1C, 0x1C)
        };
        var greenColors = new[]
        {
            Color.FromRgb(0xE8, 0xF5, 0xE9),
            Color.FromRgb(0xC8, 0xE6, 0xC9),
            Color.FromRgb(0xA5, 0xD6, 0xA7),
            Color.FromRgb(0x81, 0xC7, 0x84),
            Color.FromRgb(0x66, 0xBB, 0x6A),
            Color.FromRgb(0x4C, 0xAF, 0x50),
            Color.FromRgb(0x2E, 0x7D, 0x32),
            Color.FromRgb(0x1B, 0x5E, 0x20)
        };

        // Zero or negative strength returns a fixed neutral brush. Otherwise strength is clamped
        // to 100 and scaled to an index from 0 to 7, and a changeRate of zero or more picks
        // redColors, while a negative changeRate picks greenColors.
        if (strength <= 0) return new SolidColorBrush(Color.FromRgb(0xF5, 0xF5, 0xF5));

        strength = Math.Clamp(strength, 0, 100);
        // The cast truncates: for example, strength 50 gives 50/100×7 = 3.5, which becomes level
        // 3, strength 10 gives 0.7, which becomes level 0, and strength 100 gives level 7.
        var level = (int)(strength / 100.0 * (redColors.Length - 1));
        level = Math.Clamp(level, 0, redColors.Length - 1);
        return new SolidColorBrush(changeRate >= 0 ? redColors[level] : greenColors[level]);
    }
}
