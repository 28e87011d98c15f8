/*
 * Displays update progress in a window. ProgressReporter hands out reporters that route each
 * report to OnProgress, which rewrites the stage text, the progress bar and the percent label.
 * FormatBytes renders the byte counts shown while downloading.
 */
using System;
using System.Windows;
using Futures.Core.Services;

namespace Futures.Desktop.Views
{
    public partial class UpdateProgressWindow : Window
    {
        public UpdateProgressWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each read creates a new Progress instance. Progress captures the current synchronization
        /// context when it is built, so reading this on the UI thread makes reports run there.
        /// </summary>
        public IProgress<UpdateProgress> ProgressReporter => new Progress<UpdateProgress>(OnProgress);

        private void OnProgress(UpdateProgress p)
        {
            StageText.Text = p.Stage switch
            {
                "下载中" => "正在下载更新包... " + FormatBytes(p.DownloadedBytes) + " / " + FormatBytes(p.TotalBytes),
                "校验中" => "正在校验更新包完整性...",
                "安装中" => "正在安装更新，完成后将自动重启...",
                _ => p.Stage
            };
            Progress.Value = p.Percent;
            // The percent label is blank only while downloading with an unknown total size
            // (TotalBytes of zero or less).
            PercentText.Text = p.TotalBytes > 0 && p.Stage == "下载中"
                ? $"{p.Percent:F0}%"
                : p.Stage == "下载中" ? "" : $"{p.Percent:F0}%";
        }

        private static string FormatBytes(long bytes)
        {
            if (bytes <= 0) return "0 B";
            string[] suffixes = ["B", "KB", "MB", "GB"];
            double d = bytes;
            int i = 0;
            // For example, 1,572,864 bytes divides twice to give "1.5 MB". The loop stops at GB,
            // so larger values stay in GB.
            while (d >= 1024 && i < suffixes.Length - 1) { d /= 1024; i++; }
            return $"{d:F1} {suffixes[i]}";
        }
    }
}
