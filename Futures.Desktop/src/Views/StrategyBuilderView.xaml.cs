/*
 * Keeps the PnL heat grid's price-column headers in step with the view model's HeatHeaders array,
 * and draws a vertical cursor line over the PnL chart. Data-context changes move the property and
 * row-collection subscriptions to the new view model. Those events, loading and visibility changes
 * all call UpdateHeatHeadersSafe, which queues UpdateHeatHeaders at idle priority.
 * UpdateHeatHeaders then writes the header strings into the grid columns from index 2 onward.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Futures.Desktop.ViewModels;
using Point = System.Windows.Point;


namespace Futures.Desktop.Views
{
    public partial class StrategyBuilderView : UserControl
    {
        /// <summary>
        /// The view model whose events are currently subscribed, kept so they can be detached when
        /// the data context changes.
        /// </summary>
        StrategyBuilderViewModel? _vm;

        public StrategyBuilderView()
        {
            InitializeComponent();

            DataContextChanged += OnDataContextChanged;
            Loaded += OnLoaded;

            // 可视化切换时也刷新
            IsVisibleChanged += (_, _) => UpdateHeatHeadersSafe();
        }

        void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            // 先解旧
            if (_vm != null)
            {
                // Detaching first stops a replaced view model from still triggering header updates
                // on this view.
                _vm.PropertyChanged -= OnVmPropertyChanged;
                _vm.PnLHeatRows.CollectionChanged -= OnHeatRowsChanged;
            }

            // A data context of any other type leaves _vm null, so no events are subscribed.
            _vm = DataContext as StrategyBuilderViewModel;

            // 再绑新
            if (_vm != null)
            {
                _vm.PropertyChanged += OnVmPropertyChanged;
                _vm.PnLHeatRows.CollectionChanged += OnHeatRowsChanged;

                UpdateHeatHeadersSafe();
            }
        }

        void OnLoaded(object? sender, RoutedEventArgs e)
        {
            UpdateHeatHeadersSafe();

            // Tab 切换时如果再显示出来，也刷新
            if (HeatGrid != null)
                HeatGrid.IsVisibleChanged += (_, _) => UpdateHeatHeadersSafe();
        }

        void OnHeatRowsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateHeatHeadersSafe();
        }

        void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(StrategyBuilderViewModel.HeatHeaders))
                UpdateHeatHeadersSafe();
        }

        void PnLChart_OnMouseMove(object? sender, MouseEventArgs e)
        {
            if (PnLChart == null || CursorVLine == null) return;

            Point p = e.GetPosition(PnLChart);
            CursorVLine.X1 = p.X;
            CursorVLine.X2 = p.X;
            CursorVLine.Y1 = 0;
            // The line spans the full chart height at the pointer's X position, measured in chart
            // coordinates.
            CursorVLine.Y2 = PnLChart.ActualHeight;
            CursorVLine.Visibility = Visibility.Visible;
        }

        void PnLChart_OnMouseLeave(object? sender, MouseEventArgs e)
        {
            if (CursorVLine != null)
                CursorVLine.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Each call queues its own deferred update, so repeated events each cause a separate
        /// refresh.
        /// </summary>
        void UpdateHeatHeadersSafe()
        {
            // 等布局完成 / Tab 显示出来后再执行
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                new Action(UpdateHeatHeaders));
        }

        void UpdateHeatHeaders()
        {
            if (HeatGrid == null) return;

            // 绑死到 HeatGrid 自己的 DataContext（它继承 Root 的，但我们要的就是这个）
            var vm = HeatGrid.DataContext as StrategyBuilderViewModel;
            if (vm == null) return;

            var arr = vm.HeatHeaders;
            if (arr == null) return;

            // 0 = Quantity
            // 1 = PnL(TOTAL)
            // 2.. = price cols
            for (int i = 0; i < arr.Length; i++)
            {
                // Header i goes to column i+2. For example, a three-entry array fills columns 2, 3
                // and 4. Entries beyond the grid's column count are skipped, and null entries
                // become empty headers.
                int colIndex = 2 + i;
                if (colIndex < HeatGrid.Columns.Count)
                    HeatGrid.Columns[colIndex].Header = arr[i] ?? "";
            }
        }
    }
}
