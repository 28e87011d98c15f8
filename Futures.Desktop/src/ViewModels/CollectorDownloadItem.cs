using Prism.Mvvm;

namespace Futures.Desktop.ViewModels;

/// <summary>
/// 采集器下载列表行（首启向导、系统监控页）：服务器清单项 + 本机安装状态与下载进度。
/// The manifest fields are copied from a CollectorManifestItem when the list is built; install state and
/// progress change while the row is shown.
/// </summary>
public class CollectorDownloadItem : BindableBase
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public string ServerVersion { get; set; } = "";
    public string Url { get; set; } = "";
    public long SizeBytes { get; set; }
    public string Group { get; set; } = "";

    private bool _isInstalled;
    public bool IsInstalled
    {
        get => _isInstalled;
        set => SetProperty(ref _isInstalled, value);
    }

    private string? _localVersion;
    public string? LocalVersion
    {
        get => _localVersion;
        set => SetProperty(ref _localVersion, value);
    }

    private double _downloadProgress = -1;
    /// <summary>0–100 while downloading; -1 when no download is running or its size is unknown.</summary>
    public double DownloadProgress
    {
        get => _downloadProgress;
        set
        {
            if (SetProperty(ref _downloadProgress, value))
                RaisePropertyChanged(nameof(ProgressText));
        }
    }

    public string ProgressText => DownloadProgress >= 0 ? $"{DownloadProgress:F0}%" : "";
}
