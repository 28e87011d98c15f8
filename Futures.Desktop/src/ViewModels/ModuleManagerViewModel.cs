/*
 * Lists the modules the server offers, marks each with its local install state and version, and
 * downloads or deletes them on request. Construction starts LoadModulesAsync, which fetches the
 * server list and rebuilds Modules on the UI dispatcher, pairing the server fields with
 * IsInstalled and GetLocalVersion from the download service. The download and delete commands act
 * on one ModuleDownloadItem and update its state and StatusText in place, so the bound list
 * changes without a reload. Changes take effect after a restart.
 */
using Futures.Core.Data;
using Futures.Core.Logging;
using Futures.Core.Models;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Extensions.Logging;

namespace Futures.Desktop.ViewModels;

/// <summary>
/// 模块管理：
///   - 拉服务器可用模块清单，并标出本地安装状态与版本
///   - 下载安装 / 删除本地模块
/// 下载/删除需重启生效。
/// </summary>
public class ModuleManagerViewModel : BindableBase
{
    private static readonly ILogger _logger = LogManager.CreateLogger("ModuleManager");
    private readonly IModuleDownloadService _download;
    private readonly IModuleManagerService _manager;

    private string _statusText = "正在获取服务器模块清单...";

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public ObservableCollection<ModuleDownloadItem> Modules { get; } = new();

    public DelegateCommand LoadModulesCommand { get; }
    public DelegateCommand<ModuleDownloadItem> DownloadCommand { get; }
    public DelegateCommand<ModuleDownloadItem> DeleteCommand { get; }

    public ModuleManagerViewModel(IModuleDownloadService download, IModuleManagerService manager)
    {
        _download = download;
        _manager = manager;

        LoadModulesCommand = new DelegateCommand(async () => await LoadModulesAsync());
        DownloadCommand = new DelegateCommand<ModuleDownloadItem>(async m => await OnDownloadAsync(m));
        DeleteCommand = new DelegateCommand<ModuleDownloadItem>(OnDelete);

        _ = LoadModulesAsync();
    }

    /// <summary>拉取服务器模块清单 + 本地安装状态</summary>
    private async System.Threading.Tasks.Task LoadModulesAsync()
    {
        try
        {
            StatusText = "正在获取服务器模块清单...";
            var list = await _download.GetAvailableModulesAsync();

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Modules.Clear();
                foreach (var m in list)
                {
                    // Local state is read per module while building the item, so a module that is
                    // installed locally but absent from the server list gets no entry.
                    Modules.Add(new ModuleDownloadItem
                    {
                        Id = m.Id,
                        DisplayName = m.DisplayName,
                        Description = m.Description,
                        ServerVersion = m.Version,
                        Url = m.Url,
                        SizeBytes = m.SizeBytes,
                        Group = m.Group,
                        IsInstalled = _download.IsInstalled(m.Id),
                        LocalVersion = _download.GetLocalVersion(m.Id)
                    });
                }
            });

            // The count comes from the server list, which matches Modules because each entry adds
            // exactly one item.
            StatusText = $"服务器可用模块 {list.Count} 个（下载后重启生效）";
        }
        catch (Exception ex)
        {
            StatusText = $"获取模块清单失败: {ex.Message}";
        }
    }

    /// <summary>下载并安装模块</summary>
    private async System.Threading.Tasks.Task OnDownloadAsync(ModuleDownloadItem item)
    {
        if (item is null) return;
        item.DownloadProgress = 0;
        StatusText = $"正在下载安装「{item.DisplayName}」...";

        try
        {
            // Only the id, display name, server version and URL are passed to the download
            // service; the other server fields stay on the item.
            var manifest = new ModuleManifestItem
            {
                Id = item.Id,
                DisplayName = item.DisplayName,
                Version = item.ServerVersion,
                Url = item.Url
            };
            // Progress<T> posts the callback to the synchronization context captured when it is
            // created. Downloaded bytes become a percentage capped at 100: 512 of 2048 gives 25,
            // and an unknown or zero total gives 0.
            var progress = new Progress<(long Downloaded, long Total)>(p =>
            {
                var (d, t) = p;
                item.DownloadProgress = t > 0 ? Math.Min(100, d * 100.0 / t) : 0;
                StatusText = $"正在下载「{item.DisplayName}」... {item.ProgressText}";
            });
            var (ok, msg) = await _download.DownloadModuleAsync(manifest, progress);
            // The same -1 is written after any returned result and in the catch block, whether or
            // not the download succeeded.
            item.DownloadProgress = -1;
            StatusText = msg;
            if (ok)
            {
                item.IsInstalled = true;
                // On success the local version is taken as the server version just requested,
                // without asking the service again.
                item.LocalVersion = manifest.Version;
            }
        }
        catch (Exception ex)
        {
            item.DownloadProgress = -1;
            StatusText = $"下载失败: {ex.Message}";
        }
    }

    /// <summary>删除本地模块</summary>
    private void OnDelete(ModuleDownloadItem? item)
    {
        if (item is null) return;

        var result = MessageBox.Show(
            $"确定删除模块「{item.DisplayName}」吗？\n（删除后重启生效，如需可重新下载）",
            "删除模块", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Any answer other than Yes cancels without touching the module.
        if (result != MessageBoxResult.Yes) return;

        var (ok, msg) = _download.DeleteModule(item.Id);
        StatusText = msg;
        if (ok)
        {
            item.IsInstalled = false;
            item.LocalVersion = null;
        }
    }
}
