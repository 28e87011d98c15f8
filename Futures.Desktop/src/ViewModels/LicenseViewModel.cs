/*
 * Shows the machine code to send to the seller and activates the license with a typed code through
 * the injected license manager. The constructor fills the machine code and an initial status from
 * the license and trial state. ActivateCommand runs ActivateAsync, which sets IsWorking so the
 * command is disabled while a call is in flight, and raises Activated only on success.
 * CopyMachineIdCommand puts the machine code on the clipboard.
 */
using Futures.Core.Logging;
using Futures.Core.Services;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Windows;
using Microsoft.Extensions.Logging;

namespace Futures.Desktop.ViewModels;

/// <summary>
/// 授权激活 ViewModel：
///   - 展示机器码（发给销售方换激活码）
///   - 输入激活码 → 校验激活
/// </summary>
public class LicenseViewModel : BindableBase
{
    private static readonly Microsoft.Extensions.Logging.ILogger _logger = LogManager.CreateLogger("License");
    private readonly ILicenseManager _license;
    private string _machineId = "";
    private string _activationCode = "";
    private string _statusText = "";
    private bool _isWorking;

    public LicenseViewModel(ILicenseManager license)
    {
        _license = license;
        MachineId = license.GetMachineId();

        // 初始状态
        var (trialValid, _, trialExpiry, trialActive) = license.GetTrialInfo();
        // A trial that is still valid but no longer active counts as expired. If the trial is not
        // valid at all, none of the branches below match and StatusText stays empty.
        var trialExpired = trialValid && !trialActive;
        if (license.IsActivated())
        {
            var lic = license.GetCurrentLicense();
            StatusText = $"✅ 已激活 — {lic?.StatusText}";
        }
        else if (trialValid && !trialExpired)
        {
            StatusText = $"⏳ 试用期 {license.TrialRemainingDays()} 天（至 {trialExpiry:yyyy-MM-dd}）";
        }
        else if (trialExpired)
        {
            StatusText = "⏰ 试用期已结束，请输入激活码";
        }

        // IsWorking's setter calls ActivateCommand.RaiseCanExecuteChanged, so IsWorking must not
        // be set before this assignment.
        ActivateCommand = new DelegateCommand(
            async () => await ActivateAsync(),
            () => !IsWorking);
        CopyMachineIdCommand = new DelegateCommand(CopyMachineId);
    }

    /// <summary>复制机器码到剪贴板。</summary>
    private void CopyMachineId()
    {
        if (string.IsNullOrEmpty(MachineId)) return;
        Clipboard.SetText(MachineId);
        StatusText = "✅ 机器码已复制，请发送给销售方获取激活码";
    }

    public string MachineId
    {
        get => _machineId;
        set => SetProperty(ref _machineId, value);
    }

    public string ActivationCode
    {
        get => _activationCode;
        set => SetProperty(ref _activationCode, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public bool IsWorking
    {
        get => _isWorking;
        set
        {
            // SetProperty returns true only when the value actually changed, so setting the same
            // value again does not make the command re-evaluate.
            if (SetProperty(ref _isWorking, value))
                ActivateCommand.RaiseCanExecuteChanged();
        }
    }

    public DelegateCommand ActivateCommand { get; }
    public DelegateCommand CopyMachineIdCommand { get; }

    /// <summary>激活成功后触发。</summary>
    public event Action? Activated;

    private async System.Threading.Tasks.Task ActivateAsync()
    {
        IsWorking = true;
        try
        {
            // Activate runs on a thread-pool thread so the window stays responsive. ActivationCode
            // is read inside the lambda when it runs, and any exception it throws is caught below
            // and shown in StatusText.
            var (ok, message, license) = await System.Threading.Tasks.Task.Run(
                () => _license.Activate(ActivationCode));

            if (ok)
            {
                StatusText = $"✅ 激活成功 — {license?.StatusText}";
                _logger.LogInformation("许可证激活成功");
                Activated?.Invoke();
            }
            else
            {
                StatusText = $"❌ {message}";
            }
        }
        catch (Exception ex)
        {
            StatusText = $"❌ 激活异常: {ex.Message}";
        }
        finally
        {
            IsWorking = false;
        }
    }
}
