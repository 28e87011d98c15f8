/*
 * Lists one month of days, each merged with that day's memo, and lets the user pick a day and save
 * or delete its memo. Moving to another month runs LoadMonthAsync, which rebuilds Days, reselects
 * today if it falls in that month, and writes a summary to StatusText. SelectedDay decides whether
 * the memo commands can run: Save needs any selected day, and Delete needs one whose MemoId is
 * set. Save and delete write their result straight into the selected CalendarDay, so the grid cell
 * changes without reloading the month.
 */
using System.Collections.ObjectModel;
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;

namespace Futures.Desktop.ViewModels;

/// <summary>
/// 交易日历 ViewModel：按月列出每一天（是否交易日、当日到期的期货/期权合约、备忘录），
/// 点选一天可查看到期合约并编辑当天的备忘录。
/// </summary>
public class TradingCalendarViewModel : BindableBase
{
    private static readonly ILogger _logger = LogManager.CreateLogger("TradingCalendar");

    private readonly IFuturesDataService _dataService;
    private readonly ICalendarMemoService _memoService;

    /// <summary>First day of the month shown.</summary>
    private DateTime _month = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    /// <summary>当月每一天一个格子，按日期排列</summary>
    public ObservableCollection<CalendarDay> Days { get; } = new();

    /// <summary>
    /// Computed from _month, so whatever changes _month has to raise this property by hand, as
    /// ChangeMonthAsync does.
    /// </summary>
    public string MonthText => $"{_month:yyyy年MM月}";

    /// <summary>
    /// Column of the 1st in a Sunday-first week (0 = Sunday), so the grid starts under the right
    /// weekday.
    /// </summary>
    public int FirstColumn => (int)_month.DayOfWeek;

    private CalendarDay? _selectedDay;
    public CalendarDay? SelectedDay
    {
        get => _selectedDay;
        private set
        {
            // The commands are re-evaluated only when the selection really changes, which is why
            // SelectDay raises Delete again itself.
            if (SetProperty(ref _selectedDay, value))
            {
                SaveMemoCommand.RaiseCanExecuteChanged();
                DeleteMemoCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private string _memoText = "";
    /// <summary>选中日期的备忘录编辑文本</summary>
    public string MemoText { get => _memoText; set => SetProperty(ref _memoText, value); }

    private string _statusText = "就绪";
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    public DelegateCommand<CalendarDay> SelectDayCommand { get; }
    public DelegateCommand PrevMonthCommand { get; }
    public DelegateCommand NextMonthCommand { get; }
    public DelegateCommand SaveMemoCommand { get; }
    public DelegateCommand DeleteMemoCommand { get; }

    public TradingCalendarViewModel(IFuturesDataService dataService, ICalendarMemoService memoService)
    {
        _dataService = dataService;
        _memoService = memoService;

        // A null parameter makes the command unable to run, so SelectDay can dereference day
        // without a check.
        SelectDayCommand = new DelegateCommand<CalendarDay>(SelectDay, day => day != null);
        PrevMonthCommand = new DelegateCommand(async () => await ChangeMonthAsync(-1));
        NextMonthCommand = new DelegateCommand(async () => await ChangeMonthAsync(1));
        SaveMemoCommand = new DelegateCommand(async () => await SaveMemoAsync(), () => SelectedDay != null);
        DeleteMemoCommand = new DelegateCommand(async () => await DeleteMemoAsync(), () => SelectedDay?.MemoId != null);

        // A constructor cannot await, so the first load is fire-and-forget; LoadMonthAsync catches
        // its own errors and shows them in StatusText, so nothing is lost unobserved.
        _ = LoadMonthAsync();
    }

    private async Task ChangeMonthAsync(int months)
    {
        // _month is always the 1st, so AddMonths never has to clip the day to fit a shorter month,
        // as it would when starting from the 31st.
        _month = _month.AddMonths(months);
        RaisePropertyChanged(nameof(MonthText));
        await LoadMonthAsync();
    }

    /// <summary>
    /// Reads the month's days and memos, then rebuilds the cells. A load that finishes after the
    /// user has moved to another month is dropped. Today is preselected when it is in the month.
    /// </summary>
    private async Task LoadMonthAsync()
    {
        // Snapshot of the requested month. A later change of _month during the awaits shows up as
        // a mismatch below.
        var month = _month;
        StatusText = $"正在加载 {MonthText}...";
        try
        {
            var entries = await _dataService.GetCalendarMonthAsync(month.Year, month.Month);
            var memos = await _memoService.GetByMonthAsync(month.Year, month.Month);
            // If the user pressed next or previous while this load was running, this result is
            // thrown away and the newer load fills the grid.
            if (month != _month) return;

            // Memos are keyed by date only, so a time part on a memo still matches its day. Two
            // memos on one date make ToDictionary throw, and the catch below then reports the
            // whole load as failed.
            var memoByDate = memos.ToDictionary(m => m.Date.Date);
            Days.Clear();
            foreach (var entry in entries)
            {
                var day = new CalendarDay(entry);
                if (memoByDate.TryGetValue(entry.Date.Date, out var memo))
                {
                    day.MemoId = memo.Id;
                    day.MemoText = memo.MemoText;
                }
                Days.Add(day);
            }
            // Raised only after the cells are rebuilt, so the grid offset and the new days change
            // together.
            RaisePropertyChanged(nameof(FirstColumn));

            // Only a month that contains today finds a match. SelectDay also copies that day's
            // memo into the edit box.
            var today = Days.FirstOrDefault(d => d.Date == DateTime.Today);
            if (today != null) SelectDay(today);
            else
            {
                // For other months the selection and edit text are cleared, which also disables
                // both memo commands.
                SelectedDay = null;
                MemoText = "";
            }

            // The memo count is the number of memos the service returned for the month, not the
            // number matched to a day cell.
            StatusText = $"{MonthText}：交易日 {Days.Count(d => d.Entry.IsTradingDay)} 天 | " +
                         $"期货到期 {Days.Sum(d => d.Entry.ExpiringFutures)} 个 | 期权到期 {Days.Sum(d => d.Entry.ExpiringOptions)} 个 | 备忘 {memos.Count} 条";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Load calendar error: {Message}", ex.Message);
            StatusText = $"加载失败: {ex.Message}";
        }
    }

    private void SelectDay(CalendarDay day)
    {
        SelectedDay = day;
        MemoText = day.MemoText;
        // Selecting the day that is already selected leaves SelectedDay unchanged, so its setter
        // raises nothing; this call still refreshes Delete.
        DeleteMemoCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Saves the edited text as the selected day's memo (one memo per day, updated in place).
    /// </summary>
    private async Task SaveMemoAsync()
    {
        var day = SelectedDay;
        if (day == null) return;
        try
        {
            // A day without a memo sends Id 0. The id read back below is whatever SaveAsync left
            // in memo.Id.
            var memo = new CalendarMemo { Id = day.MemoId ?? 0, Date = day.Date, MemoText = MemoText };
            await _memoService.SaveAsync(memo);
            // The cell is updated in place, so the grid shows the memo and Delete becomes
            // available without a reload.
            day.MemoId = memo.Id;
            day.MemoText = memo.MemoText;
            DeleteMemoCommand.RaiseCanExecuteChanged();
            StatusText = $"✅ 已保存 {day.Date:yyyy-MM-dd} 的备忘";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Save memo error: {Message}", ex.Message);
            StatusText = $"❌ 保存备忘失败: {ex.Message}";
        }
    }

    private async Task DeleteMemoAsync()
    {
        var day = SelectedDay;
        // Same condition as the command's can-execute, repeated because the selection may change
        // before the command runs.
        if (day?.MemoId == null) return;
        try
        {
            await _memoService.DeleteAsync(day.MemoId.Value);
            // Clears the cell and the edit box together; a null MemoId turns Delete off again.
            day.MemoId = null;
            day.MemoText = "";
            MemoText = "";
            DeleteMemoCommand.RaiseCanExecuteChanged();
            StatusText = $"🗑 已删除 {day.Date:yyyy-MM-dd} 的备忘";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Delete memo error: {Message}", ex.Message);
            StatusText = $"❌ 删除备忘失败: {ex.Message}";
        }
    }
}

/// <summary>
/// 日历中的一天：交易日标记与到期合约来自 CalendarDayEntry，备忘录随保存/删除更新。
/// </summary>
public class CalendarDay : BindableBase
{
    public CalendarDay(CalendarDayEntry entry)
    {
        Entry = entry;
    }

    public CalendarDayEntry Entry { get; }

    /// <summary>
    /// The time of day is stripped so that comparisons with DateTime.Today and with the memo keys
    /// match on the date alone.
    /// </summary>
    public DateTime Date => Entry.Date.Date;

    public string TradingText => Entry.IsTradingDay ? "交易日" : "休市";

    /// <summary>Empty when nothing expires that day.</summary>
    public string ExpiryText => (Entry.ExpiringFutures, Entry.ExpiringOptions) switch
    {
        (0, 0) => "",
        (var f, 0) => $"期货到期 {f}",
        (0, var o) => $"期权到期 {o}",
        var (f, o) => $"期货到期 {f} | 期权到期 {o}",
    };

    /// <summary>
    /// null means no memo has been saved for the day; a value means save updates that memo and
    /// delete is allowed.
    /// </summary>
    private int? _memoId;
    public int? MemoId { get => _memoId; set => SetProperty(ref _memoId, value); }

    private string _memoText = "";
    public string MemoText { get => _memoText; set => SetProperty(ref _memoText, value); }
}
