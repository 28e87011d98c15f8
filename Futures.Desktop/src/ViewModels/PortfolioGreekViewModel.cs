/*
 * Loads portfolio Greek exposure from the service and mirrors it into bindable collections, flags
 * and a status line for the view. A refresh starts from the constructor and can be rerun through
 * RefreshCommand. IsRunning blocks overlapping runs and enables or disables the command. Each run
 * awaits the summary, then on the UI dispatcher refills the product, strategy, remedy-note and leg
 * collections and recomputes the flags; on failure it logs and shows the error in StatusText.
 */
using System.Collections.ObjectModel;
using Futures.Core.Data;
using Futures.Core.Models;
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;

namespace Futures.Desktop.ViewModels;

/// <summary>
/// 组合希腊字母暴露 ViewModel
/// 
/// 输出: 产品分组 + 策略组合 + 单腿明细 + 风险补救提示
/// 数据来源: IPortfolioGreekService.GetPortfolioGreeksAsync
/// </summary>
public class PortfolioGreekViewModel : BindableBase
{
    private static readonly ILogger _logger = LogManager.CreateLogger("PortfolioGreek");
    private readonly IPortfolioGreekService _greekService;
    private bool _isRunning;
    private PortfolioGreekSummary? _result;
    private bool _hasResult;
    private bool _hasStrategies;
    private bool _hasRemedyNotes;
    private string _statusText = "正在汇总组合希腊敞口...";

    /// <summary>
    /// 产品分组列表
    /// </summary>
    public ObservableCollection<PortfolioGreekProduct> Products { get; } = new();
    /// <summary>
    /// 策略组合列表
    /// </summary>
    public ObservableCollection<PortfolioGreekStrategy> Strategies { get; } = new();
    /// <summary>
    /// 单腿明细列表
    /// </summary>
    public ObservableCollection<PortfolioGreekLeg> Legs { get; } = new();
    /// <summary>
    /// 风险补救提示列表
    /// </summary>
    private ObservableCollection<string> _remedyNotes = new ObservableCollection<string>();

    public PortfolioGreekViewModel(IPortfolioGreekService greekService)
    {
        _greekService = greekService;
        
        // 启动时自动刷新 (用户可在 UI 上点击 "刷新" 手动触发)
        RefreshCommand = new DelegateCommand(async () => await RefreshAsync(), () => !IsRunning);
        // RefreshCommand must already be assigned here, because this call sets IsRunning and that
        // setter calls RefreshCommand.RaiseCanExecuteChanged.
        RefreshAsync();
    }
    /// <summary>
    /// 刷新命令
    /// </summary>
    public DelegateCommand RefreshCommand { get; }

    public bool IsRunning
    {
        get => _isRunning;
        // The command is notified only when the value actually changes, so its !IsRunning
        // predicate disables refresh during a run and enables it again afterwards.
        set { if (SetProperty(ref _isRunning, value)) RefreshCommand.RaiseCanExecuteChanged(); }
    }
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }
    /// <summary>
    /// 组合希腊结果 (包含产品分组 + 策略 + 单腿明细)
    /// </summary>
    public PortfolioGreekSummary? Result
    {
        get => _result;
        set => SetProperty(ref _result, value);
    }
    /// <summary>
    /// 是否有有效组合持仓
    /// </summary>
    public bool HasResult
    {
        get => _hasResult;
        set => SetProperty(ref _hasResult, value);
    }
    /// <summary>
    /// 是否有策略
    /// </summary>
    public bool HasStrategies
    {
        get => _hasStrategies;
        set => SetProperty(ref _hasStrategies, value);
    }
    /// <summary>
    /// 风险补救提示列表
    /// </summary>
    public ObservableCollection<string> RemedyNotes
    {
        get => _remedyNotes;
        set => SetProperty(ref _remedyNotes, value);
    }
    /// <summary>
    /// 是否有风险补救提示
    /// </summary>
    public bool HasRemedyNotes
    {
        get => _hasRemedyNotes;
        set => SetProperty(ref _hasRemedyNotes, value);
    }

    /// <summary>
    /// 异步刷新希腊敞口
    /// 
    /// 先清空所有集合, 再逐项添加
    /// </summary>
    private async Task RefreshAsync()
    {
        // This guard also covers the constructor's direct call, which bypasses the command
        // predicate, and a call during a run returns at once without queuing another fetch.
        if (IsRunning) return;
        try
        {
            IsRunning = true;
            StatusText = "正在汇总组合希腊敞口...";
            // If the service throws, nothing below runs, so Result and all collections keep their
            // previous contents while StatusText shows the error.
            var result = await _greekService.GetPortfolioGreeksAsync();

            // 在 UI 线程更新 ObservableCollection (避免 cross-thread 异常)
            await App.Current.Dispatcher.InvokeAsync(() =>
            {
                Result = result;

                // 产品分组
                Products.Clear();
                // Collections are cleared and refilled rather than replaced, so the view keeps the
                // same bound instances; RemedyNotes follows this pattern despite having a setter.
                foreach (var product in result.Products) Products.Add(product);

                // 策略维度
                Strategies.Clear();
                foreach (var strategy in result.Strategies) Strategies.Add(strategy);
                HasStrategies = Strategies.Count > 0;

                // 风险补救提示
                RemedyNotes.Clear();
                foreach (var note in result.RemedyNotes) RemedyNotes.Add(note);
                HasRemedyNotes = RemedyNotes.Count > 0;

                // 单腿明细
                Legs.Clear();
                foreach (var leg in result.Legs) Legs.Add(leg);

                // Futures count as well as option legs: with 2 futures and 0 legs, HasResult is
                // true and the status reads 期货 2 笔 + 期权 0 个策略 (0 条腿).
                HasResult = result.LegCount > 0 || result.FuturesCount > 0;
                StatusText = HasResult
                    ? $"汇总完成 {result.Timestamp:HH:mm:ss} | 期货 {result.FuturesCount} 笔 + 期权 {result.StrategyCount} 个策略 ({result.LegCount} 条腿)"
                    : "当前无未平仓持仓";
                
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"汇总失败: {ex.Message}");
            StatusText = $"汇总失败: {ex.Message}";
        }
        finally
        {
            // Runs after both success and failure, so the refresh command is always re-enabled
            // once a run ends.
            IsRunning = false;
        }
    }
}
