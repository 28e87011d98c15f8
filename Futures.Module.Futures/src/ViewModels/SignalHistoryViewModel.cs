/*
 * Shows the history of trading signals with filtering, summary statistics, planned-versus-actual
 * reconciliation, and manual closing or deleting of signals. RefreshAsync is the central path: it
 * reads filtered records from ISignalHistoryService, has the service compute stats and
 * reconciliation, and copies the results into observable collections, splitting the records into
 * open, won and lost lists. Filter changes pass through a 300 ms debounce before refreshing, and
 * each successful close, delete or auto-close notification ends with another refresh. Closing is a
 * two-step flow that shares _closingRecord: OpenClosePanel picks the record and pre-fills a price,
 * then ConfirmCloseAsync or CancelClose finishes it. Auto-close notifications arrive only between
 * paired SubscribeAutoCloseMonitor and UnsubscribeAutoCloseMonitor calls.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Prism.Mvvm;
using Prism.Commands;
using Microsoft.Extensions.Logging;
using Futures.Core.Models;
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Module.Shared.Navigation;

namespace Futures.Module.Futures.ViewModels
{
    public class SignalHistoryViewModel : BindableBase
    {
        private static readonly ILogger _logger = LogManager.CreateLogger("SignalHistory");
        private readonly ISignalHistoryService _signalService;
        private readonly ISignalAutoCloseService _autoCloseService;
        private readonly INavigationService _nav;

        public ObservableCollection<SignalHistoryRecord> Records { get; } = new();

        // 持仓中 / 已盈利 / 已止损
        private string _openSectionTitle = "⏳ 持仓中";
        public string OpenSectionTitle { get => _openSectionTitle; set => SetProperty(ref _openSectionTitle, value); }
        /// <summary>
        /// Holds records whose IsClosed is false; WinRecords and LossRecords divide the closed ones
        /// by IsWin.
        /// </summary>
        public ObservableCollection<SignalHistoryRecord> OpenRecords { get; } = new();

        private string _winSectionTitle = "✅ 已盈利";
        public string WinSectionTitle { get => _winSectionTitle; set => SetProperty(ref _winSectionTitle, value); }
        public ObservableCollection<SignalHistoryRecord> WinRecords { get; } = new();

        private string _lossSectionTitle = "❌ 已止损";
        public string LossSectionTitle { get => _lossSectionTitle; set => SetProperty(ref _lossSectionTitle, value); }
        public ObservableCollection<SignalHistoryRecord> LossRecords { get; } = new();

        private bool _hasOpenRecords;
        public bool HasOpenRecords { get => _hasOpenRecords; set => SetProperty(ref _hasOpenRecords, value); }
        private bool _hasWinRecords;
        public bool HasWinRecords { get => _hasWinRecords; set => SetProperty(ref _hasWinRecords, value); }
        private bool _hasLossRecords;
        public bool HasLossRecords { get => _hasLossRecords; set => SetProperty(ref _hasLossRecords, value); }

        private SignalStats _stats = new();
        public SignalStats Stats { get => _stats; set => SetProperty(ref _stats, value); }

        public ObservableCollection<SignalGroupStats> ByDirection { get; } = new();
        public ObservableCollection<SignalGroupStats> ByStrategy { get; } = new();
        public ObservableCollection<SignalGroupStats> BySource { get; } = new();
        public ObservableCollection<SignalGroupStats> ByStopLossRule { get; } = new();
        public ObservableCollection<SignalGroupStats> ByTakeProfitRule { get; } = new();
        public ObservableCollection<SignalGroupStats> ByMidTermDirection { get; } = new();

        // ---- 执行对账（计划 vs 实际）----
        private ExecutionReconciliationStats _executionStats = new();
        /// <summary>
        /// ExecutionConclusionText is computed from ExecutionStats, so a new value also raises its
        /// change notification; without that, the view would keep showing the old conclusion.
        /// </summary>
        public ExecutionReconciliationStats ExecutionStats { get => _executionStats; set { if (SetProperty(ref _executionStats, value)) RaisePropertyChanged(nameof(ExecutionConclusionText)); } }
        public ObservableCollection<SignalGroupStats> ByExecutionClass { get; } = new();

        /// <summary>研判后续参考结论：优先 Conclusion；无快照时给出统一说明，避免空白。</summary>
        public string ExecutionConclusionText =>
            string.IsNullOrEmpty(ExecutionStats.Conclusion)
                ? "暂无计划快照，执行时按计划价记录后自动对账"
                : ExecutionStats.Conclusion;

        // ---- 过滤 ----
        private string _directionFilter = "全部";
        public string DirectionFilter
        {
            get => _directionFilter;
            set { if (SetProperty(ref _directionFilter, value)) ScheduleRefresh(); }
        }
        /// <summary>
        /// The first option means no filter, and RefreshAsync sends null instead of that label.
        /// </summary>
        public string[] DirectionOptions { get; } = { "全部", "看多", "看空", "震荡", "观望" };

        private string _sourceFilter = "全部";
        public string SourceFilter
        {
            get => _sourceFilter;
            set { if (SetProperty(ref _sourceFilter, value)) ScheduleRefresh(); }
        }
        public string[] SourceOptions { get; } = { "全部", "交易机会", "期货研判", "期权研判", "手动记录" };

        private string _searchText = "";
        public string SearchText
        {
            get => _searchText;
            set { if (SetProperty(ref _searchText, value)) ScheduleRefresh(); }
        }

        /// <summary>
        /// Holds only the latest pending refresh; each filter change cancels the one before it.
        /// </summary>
        private System.Threading.CancellationTokenSource? _refreshDebounce;

        /// <summary>
        /// For example, typing two characters 100 ms apart cancels the first wait, so a single
        /// refresh runs about 300 ms after the second keystroke. Cancelling makes Task.Delay throw
        /// TaskCanceledException, which is swallowed here, and the token check stops a refresh when
        /// the cancel lands just after the delay ends.
        /// </summary>
        private async void ScheduleRefresh()
        {
            _refreshDebounce?.Cancel();
            _refreshDebounce = new System.Threading.CancellationTokenSource();
            var token = _refreshDebounce.Token;
            try
            {
                await Task.Delay(300, token);
                if (!token.IsCancellationRequested)
                    await RefreshAsync();
            }
            catch (TaskCanceledException) { }
        }

        // ---- 平仓面板 ----
        private bool _isClosePanelVisible;
        /// <summary>
        /// ConfirmCloseCommand can execute only while this is true.
        /// </summary>
        public bool IsClosePanelVisible
        {
            get => _isClosePanelVisible;
            set => SetProperty(ref _isClosePanelVisible, value);
        }

        private string _closingRecordText = "";
        public string ClosingRecordText { get => _closingRecordText; set => SetProperty(ref _closingRecordText, value); }

        private string _closePriceInput = "";
        public string ClosePriceInput { get => _closePriceInput; set => SetProperty(ref _closePriceInput, value); }

        private string _exitReason = "手动";
        public string ExitReason { get => _exitReason; set => SetProperty(ref _exitReason, value); }
        /// <summary>
        /// These are display labels; ExitReasonMap translates them into the codes passed to
        /// CloseSignalAsync.
        /// </summary>
        public string[] ExitReasonOptions { get; } = { "手动", "止盈", "止损", "超时" };

        /// <summary>
        /// A label missing from this map falls back to "manual" in ConfirmCloseAsync.
        /// </summary>
        private static readonly Dictionary<string, string> ExitReasonMap = new()
        {
            ["手动"] = "manual",
            ["止盈"] = "take_profit",
            ["止损"] = "stop_loss",
            ["超时"] = "timeout"
        };

        /// <summary>
        /// Set by OpenClosePanel and cleared by a successful confirm or by cancel. A failed confirm
        /// keeps it, so confirming again retries the same record.
        /// </summary>
        private SignalHistoryRecord? _closingRecord;

        // ---- UI ----
        private bool _isLoading;
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
        private string _statusText = "";
        public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
        private bool _hasData;
        public bool HasData { get => _hasData; set => SetProperty(ref _hasData, value); }

        // ---- 命令 ----
        public DelegateCommand RefreshCommand { get; }
        public DelegateCommand<SignalHistoryRecord> OpenClosePanelCommand { get; }
        public DelegateCommand ConfirmCloseCommand { get; }
        public DelegateCommand CancelCloseCommand { get; }
        public DelegateCommand<SignalHistoryRecord> DeleteCommand { get; }
        public DelegateCommand<SignalHistoryRecord> OpenPositionCommand { get; }

        public SignalHistoryViewModel(ISignalHistoryService signalService, ISignalAutoCloseService autoCloseService, INavigationService nav)
        {
            _signalService = signalService;
            _autoCloseService = autoCloseService;
            _nav = nav;

            RefreshCommand = new DelegateCommand(async () => await RefreshAsync());
            OpenClosePanelCommand = new DelegateCommand<SignalHistoryRecord>(OpenClosePanel);
            // ObservesProperty re-evaluates CanExecute whenever IsClosePanelVisible changes, so
            // confirm is disabled while the panel is hidden.
            ConfirmCloseCommand = new DelegateCommand(async () => await ConfirmCloseAsync(), () => IsClosePanelVisible)
                .ObservesProperty(() => IsClosePanelVisible);
            CancelCloseCommand = new DelegateCommand(CancelClose);
            DeleteCommand = new DelegateCommand<SignalHistoryRecord>(async r => await DeleteAsync(r));
            OpenPositionCommand = new DelegateCommand<SignalHistoryRecord>(OpenPositionOrInfo);

            // Started without awaiting, so the constructor returns before any records arrive.
            RefreshAsync();
        }

        /// <summary>
        /// IsLoading is reset in finally so a failed load never leaves the view in the loading
        /// state; on failure the error text goes to StatusText.
        /// </summary>
        private async Task RefreshAsync()
        {
            try
            {
                IsLoading = true;

                var direction = DirectionFilter == "全部" ? null : DirectionFilter;
                var source = SourceFilter == "全部" ? null : SourceFilter;
                // Whitespace-only search text is treated as no keyword; any other text is trimmed
                // first.
                var keyword = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim();

                var records = await _signalService.GetRecordsAsync(keyword, direction, source, 1000);

                // Both summaries are computed from the same fetched list, so they describe exactly
                // the records shown.
                Stats = _signalService.ComputeStats(records);
                ExecutionStats = _signalService.ComputeReconciliation(records);

                Records.Clear();
                foreach (var r in records)
                    Records.Add(r);

                OpenRecords.Clear(); WinRecords.Clear(); LossRecords.Clear();
                // Each record lands in exactly one list: open when not closed, otherwise won or
                // lost by IsWin. For example, 10 records with 3 open, 4 won and 3 lost give
                // section titles ending in (3), (4) and (3).
                foreach (var r in records)
                {
                    if (!r.IsClosed) OpenRecords.Add(r);
                    else if (r.IsWin) WinRecords.Add(r);
                    else LossRecords.Add(r);
                }
                OpenSectionTitle = $"⏳ 持仓中 ({OpenRecords.Count})";
                WinSectionTitle = $"✅ 已盈利 ({WinRecords.Count})";
                LossSectionTitle = $"❌ 已止损 ({LossRecords.Count})";
                HasOpenRecords = OpenRecords.Count > 0;
                HasWinRecords = WinRecords.Count > 0;
                HasLossRecords = LossRecords.Count > 0;

                // Each group collection is cleared and refilled rather than replaced because these
                // properties are get-only, so the view stays bound to the same instances.
                ByDirection.Clear();
                foreach (var g in Stats.ByDirection) ByDirection.Add(g);

                ByStrategy.Clear();
                foreach (var g in Stats.ByStrategy) ByStrategy.Add(g);

                BySource.Clear();
                foreach (var g in Stats.BySource) BySource.Add(g);

                ByStopLossRule.Clear();
                foreach (var g in Stats.ByStopLossRule) ByStopLossRule.Add(g);

                ByTakeProfitRule.Clear();
                foreach (var g in Stats.ByTakeProfitRule) ByTakeProfitRule.Add(g);

                ByMidTermDirection.Clear();
                foreach (var g in Stats.ByMidTermDirection) ByMidTermDirection.Add(g);

                ByExecutionClass.Clear();
                foreach (var g in ExecutionStats.ByExecutionClass) ByExecutionClass.Add(g);

                HasData = records.Count > 0;
                // Counts and rates come from Stats, not from the lists; the auto-close monitor
                // status is appended after them.
                StatusText = $"共 {Stats.TotalCount} 条 | 已平仓 {Stats.ClosedCount} | 持仓中 {Stats.OpenCount} | 胜率 {Stats.WinRateText} | 平均 {Stats.AvgPnLText}" +
                             BuildAutoCloseStatusText();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Load error: {ex.Message}");
                StatusText = "加载失败: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void OpenClosePanel(SignalHistoryRecord? record)
        {
            // Null and already-closed records are ignored, so the panel opens only for open
            // signals.
            if (record == null || record.IsClosed) return;
            _closingRecord = record;
            // Uses the actual fill price when there is one, otherwise the recorded entry price. A
            // price is shown with two decimals and pre-filled with four, e.g. 3520.5 becomes
            // 3520.5000; an EntryPrice of 0 with no actual fill leaves the box empty.
            var entryUsed = record.HasActualEntry ? $"实际成交 {record.ActualEntryPrice:N2}" : $"记录价 {record.EntryPrice:N2}";
            ClosingRecordText = $"{record.ProductId} ({record.ProductName})  {record.Direction}   {entryUsed}";
            // 默认预填实际成交价(优先) 或 记录价
            ClosePriceInput = record.HasActualEntry
                ? record.ActualEntryPrice.ToString("F4")
                : (record.EntryPrice > 0 ? record.EntryPrice.ToString("F4") : "");
            // The reason is reset on every open, so an earlier choice does not carry over to
            // another record.
            ExitReason = "手动";
            IsClosePanelVisible = true;
        }

        private async Task ConfirmCloseAsync()
        {
            if (_closingRecord == null) return;
            // decimal.TryParse without a culture argument uses the current culture. Non-numbers,
            // zero and negatives are rejected, and the panel stays open with a message.
            if (!decimal.TryParse(ClosePriceInput, out var closePrice) || closePrice <= 0)
            {
                StatusText = "请输入有效的平仓价格";
                return;
            }
            var exitReason = ExitReasonMap.TryGetValue(ExitReason, out var reason) ? reason : "manual";
            try
            {
                await _signalService.CloseSignalAsync(_closingRecord.Id, closePrice, exitReason);
                // Written before _closingRecord is cleared because it reads the record's Id.
                StatusText = $"✅ 已平仓 #{_closingRecord.Id} @ {closePrice:N2}（{ExitReason}）";
                IsClosePanelVisible = false;
                _closingRecord = null;
                // The refresh re-reads the record with its closed state and sorts it into the won
                // or lost list.
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Close error: {ex.Message}");
                StatusText = "平仓失败: " + ex.Message;
            }
        }

        private void CancelClose()
        {
            IsClosePanelVisible = false;
            _closingRecord = null;
        }

        private async Task DeleteAsync(SignalHistoryRecord? record)
        {
            if (record == null) return;
            // Only Yes proceeds; the prompt warns that the deletion cannot be undone.
            if (MessageBox.Show($"确认删除信号 #{record.Id}（{record.ProductId} {record.Direction}）吗？此操作不可恢复。", "删除确认",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            try
            {
                await _signalService.DeleteAsync(record.Id);
                StatusText = $"已删除 #{record.Id}";
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Delete error: {ex.Message}");
                StatusText = "删除失败: " + ex.Message;
            }
        }

        private void OpenPositionOrInfo(SignalHistoryRecord? record)
        {
            if (record == null) return;
            // A PositionId of zero or less means no linked position, so only an explanatory status
            // is shown.
            if (record.PositionId <= 0)
            {
                StatusText = $"#{record.Id} ({record.ProductId}) 未关联持仓 — 未成交/限价单未成交/非自动执行信号";
                return;
            }
            // Navigation receives only the view name; the linked position id appears only in the
            // status text.
            _nav.NavigateTo("PositionMonitor");
            StatusText = $"已跳转期货持仓 — 信号 #{record.Id} 关联持仓 #{record.PositionId}";
        }

        // ---- 自动平仓监控 ----
        public void SubscribeAutoCloseMonitor()
        {
            // Adding the handler twice would make each event refresh twice, so each call must be
            // paired with UnsubscribeAutoCloseMonitor.
            _autoCloseService.OnSignalAutoClosed += OnSignalAutoClosed;
        }

        public void UnsubscribeAutoCloseMonitor()
        {
            _autoCloseService.OnSignalAutoClosed -= OnSignalAutoClosed;
        }

        private void OnSignalAutoClosed(SignalAutoCloseInfo info)
        {
            // Runs the update on the WPF dispatcher so StatusText and the bound collections change
            // on the UI thread; when Application.Current is null, the notification is dropped.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(async () =>
            {
                StatusText = $"⏰ 自动{info.ReasonText} #{info.SignalId} ({info.ProductId} {info.Direction}) @ {info.TriggerPrice:N2} 盈亏 {info.PnLPercent:F2}%";
                await RefreshAsync();
            });
        }

        /// <summary>
        /// The running state comes first, then the most recent auto-close if there is one, and the
        /// leading " | " joins the result onto the stats line. For example, a running monitor with
        /// no auto-close yet yields " | ⏰ 自动平仓监控运行中(30s)".
        /// </summary>
        private string BuildAutoCloseStatusText()
        {
            var parts = new List<string>();
            parts.Add(_autoCloseService.IsRunning ? "⏰ 自动平仓监控运行中(30s)" : "⏰ 自动平仓监控已停止");
            var last = _autoCloseService.LastAutoClose;
            if (last != null)
                parts.Add($"最近{last.ReasonText} #{last.SignalId} @ {last.TriggerPrice:N2}");
            return " | " + string.Join(" | ", parts);
        }
    }
}
