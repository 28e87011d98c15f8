/*
 * Central lookup for UI text. A ResourceManager reads the embedded UIStrings resources in the
 * culture held in a static field, and Get falls back to the key itself when no text is found.
 * Format, TabTitle and the two named message properties all build on Get. Setting Culture replaces
 * that field and raises CultureChanged so listeners can re-read their text. Because every lookup
 * goes through the one static culture, all callers see the same language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;

namespace Futures.Module.Shared.Localization;

/// <summary>
/// 集中管理 UI 文案,支持运行期切换界面语言。
/// XAML 使用 {Tr:KeyName} 绑定;代码使用 UIStrings.Get("KeyName")。
/// </summary>
public static class UIStrings
{
    private static readonly ResourceManager Manager = new(
        "Futures.Module.Shared.Resources.UIStrings",
        typeof(UIStrings).Assembly);

    /// <summary>
    /// Captured when the type is first initialized; after that only the Culture setter changes it.
    /// </summary>
    private static CultureInfo _culture = CultureInfo.CurrentUICulture;

    // 视图名 → 标签页标题资源键
    private static readonly Dictionary<string, string> TabTitleKeys = new(StringComparer.Ordinal)
    {
        ["Dashboard"] = "Tab.Dashboard",
        ["Heatmap"] = "Tab.Heatmap",
        ["TradingCalendar"] = "Tab.TradingCalendar",
        ["FuturesAnalysis"] = "Tab.FuturesAnalysis",
        ["FuturesList"] = "Tab.FuturesList",
        ["FuturesRankingQuery"] = "Tab.FuturesRankingQuery",
        ["WarehouseReceipt"] = "Tab.WarehouseReceipt",
        ["FuturesMapping"] = "Tab.FuturesMapping",
        ["FuturesMappingCollector"] = "Tab.FuturesMappingCollector",
        ["CombinedAnalysis"] = "Tab.CombinedAnalysis",
        ["OptionsList"] = "Tab.OptionsList",
        ["VolatilityAnalysis"] = "Tab.VolatilityAnalysis",
        ["VolatilityCloud"] = "Tab.VolatilityCloud",
        ["OptionsHeatmap"] = "Tab.OptionsHeatmap",
        ["OptionsPosition"] = "Tab.OptionsPosition",
        ["StockList"] = "Tab.StockList",
        ["StockAnalysis"] = "Tab.StockAnalysis",
        ["StockDetail"] = "Tab.StockDetail",
        ["StrategyBuilder"] = "Tab.StrategyBuilder",
        ["StrategyWeightEditor"] = "Tab.StrategyWeightEditor",
        ["PositionMonitor"] = "Tab.PositionMonitor",
        ["RiskDashboard"] = "Tab.RiskDashboard",
        ["StrategyPnL"] = "Tab.StrategyPnL",
        ["Backtest"] = "Tab.Backtest",
        ["OptionsBacktest"] = "Tab.OptionsBacktest",
        ["ExchangeRanking"] = "Tab.ExchangeRanking",
        ["WarehouseReceiptCollector"] = "Tab.WarehouseReceiptCollector",
        ["MacroManualEntry"] = "Tab.MacroManualEntry",
        ["MacroEventRuleManagement"] = "Tab.MacroEventRuleManagement",
        ["MacroEventWeightManagement"] = "Tab.MacroEventWeightManagement",
        ["EventRadar"] = "Tab.EventRadar",
        ["SystemMonitor"] = "Tab.SystemMonitor",
        ["DatabaseMaintenance"] = "Tab.DatabaseMaintenance",
        ["Settings"] = "Tab.Settings",
        ["SchedulerConfig"] = "Tab.SchedulerConfig",
        ["SchedulerLog"] = "Tab.SchedulerLog",
        ["LogCenter"] = "Tab.LogCenter",
        ["ProductParam"] = "Tab.ProductParam",
        ["ContractParam"] = "Tab.ContractParam",
        ["CampAnalysis"] = "Tab.CampAnalysis",
        ["CampSettings"] = "Tab.CampSettings",
        ["TradingOpportunity"] = "Tab.TradingOpportunity",
        ["SignalHistory"] = "Tab.SignalHistory",
        ["SectorManager"] = "Tab.SectorManager",
        ["SectorAnalysis"] = "Tab.SectorAnalysis",
        ["ProductNameEditor"] = "Tab.ProductNameEditor",
        ["SpreadPairConfig"] = "Tab.SpreadPairConfig",
        ["StatisticalTesting"] = "Tab.StatisticalTesting",
        ["ExitComparison"] = "Tab.ExitComparison",
    };

    public static event EventHandler? CultureChanged;

    public static CultureInfo Culture
    {
        get => _culture;
        set
        {
            // A null value is ignored and raises nothing. Any other value, even the culture
            // already in use, replaces the field and fires CultureChanged with a null sender,
            // since the class is static.
            if (value == null)
                return;

            _culture = value;
            CultureChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    public static string Get(string key)
    {
        if (string.IsNullOrEmpty(key))
            return string.Empty;

        // A missing or empty resource returns the key itself, so an untranslated entry shows as
        // text like "Tab.Dashboard" rather than a blank.
        string? value = Manager.GetString(key, _culture);
        return string.IsNullOrEmpty(value) ? key : value;
    }

    public static string Format(string key, params object[] args)
    {
        try
        {
            // If the text's placeholders don't fit the arguments, for example "{1}" with a single
            // argument, string.Format throws FormatException and the unformatted text is returned
            // instead.
            return string.Format(Get(key), args);
        }
        catch (FormatException)
        {
            return Get(key);
        }
    }

    /// <summary>
    /// The lookup is ordinal and case-sensitive: "Backtest" gives the translated Tab.Backtest text,
    /// while "backtest" or any unmapped view name is returned unchanged as the title.
    /// </summary>
    public static string TabTitle(string viewName) =>
        TabTitleKeys.TryGetValue(viewName, out string? key) ? Get(key) : viewName;

    public static string MessageNavigationError => Get("Message.NavigationError");

    public static string ReminderTitle => Get("Reminder.Title");
}
