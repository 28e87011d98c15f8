/*
 * Code-behind for the log list that copies one entry to the clipboard as plain text.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Futures.Core.Data;

namespace Futures.Desktop.Views;

public partial class LogCenterView : UserControl
{
    public LogCenterView()
    {
        InitializeComponent();
    }

    private void CopyLogEntry_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: SystemLogEntry entry })
            return;

        var sb = new StringBuilder();
        // The header has the form [time] [source] [level] category, followed by the message and
        // any exception text.
        sb.AppendLine($"[{entry.TimeText}] [{entry.Source}] [{entry.Level}] {entry.Category}");
        sb.AppendLine(entry.Message);
        if (!string.IsNullOrEmpty(entry.Exception))
        {
            sb.AppendLine(entry.Exception);
        }

        try
        {
            // TrimEnd removes the newline left by the last AppendLine.
            Clipboard.SetText(sb.ToString().TrimEnd());
        }
        catch (Exception ex)
        {
            // Clipboard errors are shown as a warning instead of being thrown.
            MessageBox.Show("复制失败: " + ex.Message, "日志中心", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
