/*
 * Backs the about/license/update screen. The constructor fills the version and license text and
 * creates two commands. The check command asks the update service for a newer version and asks the
 * user whether to install it. On Yes, it hands the result to App.RunUpdateFlowAsync. While a check
 * runs, IsChecking disables the command so checks cannot overlap. The renew command opens the
 * license dialog modally, then re-reads the license state.
 */
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Threading.Tasks;
using System.Windows;
using Futures.Core.Models;
using Futures.Core.Services;
using Futures.Desktop.Views;

namespace Futures.Desktop.ViewModels
{
    /// <summary>
    /// 关于/授权/更新 ViewModel（中文文案）。
    /// </summary>
    public class AboutViewModel : BindableBase
    {
        private readonly IUpdateService _updateService;
        private readonly ILicenseManager _license;

        private string _versionText = "";
        private string _latestVersionText = "（未检查）";
        private string _licenseText = "";
        private string _renewHint = "";
        private bool _hasRenewHint;
        private string _updateStatus = "点击检查更新";
        private bool _isChecking;

        public AboutViewModel(IUpdateService updateService, ILicenseManager license)
        {
            _updateService = updateService;
            _license = license;
            // The version comes from the static UpdateService.GetCurrentVersion, not from the
            // injected service.
            VersionText = UpdateService.GetCurrentVersion();
            RefreshLicenseState();
            // The command must exist before IsChecking is set, because the IsChecking setter
            // dereferences CheckUpdateCommand.
            CheckUpdateCommand = new DelegateCommand(async () => await CheckUpdateAsync(), () => !IsChecking);
            RenewCommand = new DelegateCommand(OpenRenewWindow);
        }

        /// <summary>刷新授权状态（到期日/剩余天数/续费提示）。</summary>
        public void RefreshLicenseState()
        {
            var lic = _license.GetCurrentLicense();
            // The activated branch dereferences lic without a null check. The other branch
            // tolerates a null license through the null-conditional access.
            if (_license.IsActivated())
            {
                LicenseText = lic.IsPermanent
                    ? "✅ 永久授权"
                    : $"✅ 已激活 · {lic.LicenseType} 至 {lic.ExpiryDate:yyyy-MM-dd}";
                if (!lic.IsPermanent)
                {
                    // Only calendar dates are compared, so the time of day does not matter. If
                    // expiry is 10 days away, days is 10 and the hint shows. At 0 (expires today),
                    // 21 or any negative value, the hint is cleared.
                    var days = (lic.ExpiryDate.Date - DateTime.Now.Date).Days;
                    LicenseText += $"（剩余 {days} 天）";
                    RenewHint = days <= 20 && days > 0
                        ? $"⏰ 距到期仅 {days} 天，可提前续费（联系厂商获取新激活码）"
                        : "";
                }
                else RenewHint = "";
            }
            else
            {
                // IsExpired true gives the expired text. A false or null license gives the
                // not-activated text.
                LicenseText = lic?.IsExpired == true ? "❌ 已过期" : "❌ 未激活";
                RenewHint = "";
            }
        }

        public string VersionText { get => _versionText; set => SetProperty(ref _versionText, value); }
        public string LatestVersionText { get => _latestVersionText; set => SetProperty(ref _latestVersionText, value); }
        public string LicenseText { get => _licenseText; set => SetProperty(ref _licenseText, value); }
        public string RenewHint
        {
            get => _renewHint;
            // HasRenewHint is derived here so the view can show or hide the hint from one flag.
            set { SetProperty(ref _renewHint, value); HasRenewHint = !string.IsNullOrEmpty(value); }
        }
        public bool HasRenewHint { get => _hasRenewHint; set => SetProperty(ref _hasRenewHint, value); }
        public string UpdateStatus { get => _updateStatus; set => SetProperty(ref _updateStatus, value); }
        public bool IsChecking
        {
            get => _isChecking;
            // The can-execute change is raised only when the value actually changed.
            set { if (SetProperty(ref _isChecking, value)) CheckUpdateCommand.RaiseCanExecuteChanged(); }
        }

        public DelegateCommand CheckUpdateCommand { get; }
        public DelegateCommand RenewCommand { get; }

        private async Task CheckUpdateAsync()
        {
            IsChecking = true;
            UpdateStatus = "正在检查更新...";
            try
            {
                var result = await _updateService.CheckForUpdateAsync();
                // An empty LatestVersion is treated as a failed lookup rather than as a version.
                LatestVersionText = string.IsNullOrEmpty(result.LatestVersion) ? "（获取失败）" : result.LatestVersion;
                if (result.HasUpdate)
                {
                    var ret = MessageBox.Show(
                        $"发现新版本 {result.LatestVersion}（当前 {VersionText}）。\n是否立即下载并更新？\n（更新过程将自动重启软件，配置/数据保留）",
                        "🆕 软件更新", MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (ret == MessageBoxResult.Yes)
                        await App.RunUpdateFlowAsync(_updateService, result, Application.Current.MainWindow);
                    else
                        UpdateStatus = $"🆕 有新版本 {result.LatestVersion}（当前 {VersionText}），可点击「检查更新」再次更新";
                }
                else
                {
                    // With no update, an empty version means the check failed. Otherwise the
                    // current version is reported as up to date.
                    UpdateStatus = string.IsNullOrEmpty(result.LatestVersion)
                        ? "❌ 检查失败（未获取到版本信息）"
                        : "✅ 已是最新版本 (" + VersionText + ")";
                }
            }
            catch (Exception ex)
            {
                UpdateStatus = "❌ 检查失败: " + ex.Message;
                LatestVersionText = "（检查失败）";
            }
            finally
            {
                // IsChecking is reset in finally, so the command is re-enabled even when the check
                // throws.
                IsChecking = false;
            }
        }

        private void OpenRenewWindow()
        {
            var vm = new LicenseViewModel(_license);
            var win = new LicenseView();
            win.AttachViewModel(vm);
            // ShowDialog blocks until the dialog closes, so the refresh below sees any new
            // activation.
            win.ShowDialog();
            RefreshLicenseState(); // 续费后刷新
        }
    }
}
