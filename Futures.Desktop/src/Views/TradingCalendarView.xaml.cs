/*
 * Code-behind that passes clicks on calendar day cells to the view model's day-selection command,
 * using the clicked element's Tag as the day.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Futures.Desktop.ViewModels;

namespace Futures.Desktop.Views;

public partial class TradingCalendarView : UserControl
{
    public TradingCalendarView()
    {
        InitializeComponent();
    }

    private void OnDayCellClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement fe) return;
        if (fe.Tag is not CalendarDay day) return;

        // The click is silently ignored when the DataContext is a different type or the command
        // refuses the day.
        if (DataContext is TradingCalendarViewModel vm && vm.SelectDayCommand.CanExecute(day))
            vm.SelectDayCommand.Execute(day);
    }
}
