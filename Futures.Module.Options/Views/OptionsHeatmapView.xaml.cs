/*
 * Draws the view-model's treemap blocks as positioned, clickable Borders on a Canvas. On load it
 * takes the view-model from DataContext, subscribes to its DisplayBlocksReady event, sends it the
 * canvas size through SetLayoutSize and draws once. Each later DisplayBlocksReady restarts a 50 ms
 * timer, so a burst of notifications leads to a single redraw. The canvas is stretched to its
 * container, and its size changes are passed back to the view-model. Unload detaches every handler
 * and drops the view-model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Futures.Module.Options.ViewModels;

namespace Futures.Module.Options.Views;

/// <summary>
/// OptionsHeatmapView.xaml 的交互逻辑：绑定 OptionsHeatmapViewModel，在 Canvas 上画出 treemap 色块
/// （布局由视图模型用 TreemapHelper 切分）。
/// </summary>
public partial class OptionsHeatmapView : UserControl
{
    /// <summary>
    /// Kept from OnLoaded to OnUnloaded so the event handler is removed from the same instance;
    /// while it is null, nothing is drawn and no size is sent.
    /// </summary>
    private OptionsHeatmapViewModel? _vm;
    /// <summary>
    /// Last size sent to SetLayoutSize. It starts at 0, so the first call always sends, because the
    /// floors below make the size at least 200×150.
    /// </summary>
    private double _lastLayoutW;
    private double _lastLayoutH;

    /// <summary>防抖定时器：50ms 内多次 DisplayBlocksReady 只重建一次</summary>
    private readonly DispatcherTimer _rebuildDebounce = new() { Interval = TimeSpan.FromMilliseconds(50), IsEnabled = false };

    public OptionsHeatmapView()
    {
        InitializeComponent();
        _rebuildDebounce.Tick += (_, _) =>
        {
            // Stopping the timer here makes it fire once per burst instead of every 50 ms.
            _rebuildDebounce.IsEnabled = false;
            RebuildCanvas();
        };
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // DataContext is read only here, so a view-model set after Loaded is not picked up until
        // the next Loaded.
        if (DataContext is OptionsHeatmapViewModel vm)
        {
            _vm = vm;
            vm.DisplayBlocksReady += OnDisplayBlocksReady;
            UpdateCanvasSize();
            RebuildCanvas();
        }
        // The size handlers are attached even without a view-model; UpdateCanvasSize then returns
        // at once.
        CanvasContainer.SizeChanged += OnContainerSizeChanged;
        TreemapCanvas.SizeChanged += OnCanvasSizeChanged;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        CanvasContainer.SizeChanged -= OnContainerSizeChanged;
        TreemapCanvas.SizeChanged -= OnCanvasSizeChanged;
        // Loaded can fire again after Unloaded and subscribes again, so detaching here keeps the
        // handler from being attached twice.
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
        // Setting the canvas size raises its SizeChanged, which sends the new size on through
        // UpdateCanvasSize.
        TreemapCanvas.Height = CanvasContainer.ActualHeight;
    }

    private void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e) => UpdateCanvasSize();

    private void UpdateCanvasSize()
    {
        if (_vm == null) return;
        // The floors give the layout a usable area while the canvas has not been measured yet and
        // still reports 0.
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
        // Switching the timer off and on restarts its 50 ms interval. Notifications 10 ms apart
        // therefore cause one rebuild, 50 ms after the last one.
        _rebuildDebounce.IsEnabled = false;
        _rebuildDebounce.IsEnabled = true;
    }

    private void RebuildCanvas()
    {
        if (_vm == null) return;
        TreemapCanvas.Children.Clear();
        // Every rebuild removes all Borders and creates new ones from a list copied from
        // DisplayBlocks.
        foreach (var block in _vm.DisplayBlocks.ToList())
            TreemapCanvas.Children.Add(CreateBlockBorder(block));
    }

    private Border CreateBlockBorder(OptionsHeatmapBlock block)
    {
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        // Blocks wider than 100 px use the larger fonts: 13 instead of 11 for the label, and 13
        // instead of 10 for the value.
        info.Children.Add(new TextBlock
        {
            Text = block.Label,
            FontSize = block.Width > 100 ? 13 : 11,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        if (!string.IsNullOrEmpty(block.SubLabel))
            info.Children.Add(new TextBlock { Text = block.SubLabel, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center });
        info.Children.Add(new TextBlock { Text = block.ValueText, FontSize = block.Width > 100 ? 13 : 10, HorizontalAlignment = HorizontalAlignment.Center });

        // The 4×4 minimum keeps tiny blocks visible and clickable. Tag holds the block so the
        // click handler can find it.
        var border = new Border
        {
            Width = Math.Max(block.Width, 4),
            Height = Math.Max(block.Height, 4),
            Background = CalcBrush(block),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Cursor = Cursors.Hand,
            Tag = block,
            ToolTip = block.Tooltip,
            Child = info
        };
        Canvas.SetLeft(border, block.X);
        Canvas.SetTop(border, block.Y);

        // 点击色块下钻
        border.MouseLeftButtonDown += (s, _) =>
        {
            // After unload _vm is null, so a click does nothing.
            if (s is Border b && b.Tag is OptionsHeatmapBlock ob)
                _vm?.SelectBlockCommand.Execute(ob);
        };
        return border;
    }

    /// <summary>
    /// ΔIV (ColorMode 0) diverges: red for a rise, green for a fall; IV level and open interest are
    /// sequential on one palette. Strength 0–100 picks the shade; 0 is neutral grey.
    /// </summary>
    private static SolidColorBrush CalcBrush(OptionsHeatmapBlock block)
    {
        var strength = block.ColorStrength;
        // Negative and NaN strengths also give the neutral F5F5F5.
        if (strength <= 0 || double.IsNaN(strength)) return new SolidColorBrush(Color.FromRgb(0xF5, 0xF5, 0xF5));
        var t = Math.Clamp(strength, 0, 100) / 100.0;
        var falling = block.ColorMode == 0 && block.ChangeRate < 0;
        // Every non-zero ColorMode uses the blue base. Only mode 0 splits red and green by the
        // sign of ChangeRate, and a ChangeRate of zero counts as a rise.
        var (r, g, b) = block.ColorMode != 0 ? (0x1E, 0x88, 0xE5)
            : falling ? (0x2E, 0x7D, 0x32) : (0xC6, 0x28, 0x28);
        // Blends from white toward the base colour. Strength 50 on red C62828 gives
        // 255+(198−255)×0.5 = 226.5, truncated to 226, and 147 for the other channels. Strength
        // 100 gives the base colour exactly.
        byte Mix(int c) => (byte)(0xFF + (c - 0xFF) * t);
        return new SolidColorBrush(Color.FromRgb(Mix(r), Mix(g), Mix(b)));
    }
}
