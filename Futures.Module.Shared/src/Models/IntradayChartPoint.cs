/*
 * Chart point for intraday plots: LiveCharts reads X and Y from the ObservablePoint base, while
 * the extra properties carry real time, price, volume, average and baseline. ChangePercent is 0
 * unless BaselinePrice is above zero; a price of 102 against a baseline of 100 gives 2.
 */
using LiveChartsCore.Defaults;

namespace Futures.Module.Shared.Models;

/// <summary>
/// 分时图数据点。
/// LiveCharts2 X轴 = 交易日内分钟序（0, 1, 2, ...），Y轴 = 价格。
/// </summary>
public class IntradayChartPoint : ObservablePoint
{
    public IntradayChartPoint() { }
    public IntradayChartPoint(double x, double y) : base(x, y) { }

    /// <summary>实际时间</summary>
    public DateTime Time { get; set; }

    /// <summary>实际成交价</summary>
    public double ActualPrice { get; set; }

    /// <summary>成交量</summary>
    public long Volume { get; set; }

    /// <summary>均价（日内累计）</summary>
    public double Vwap { get; set; }

    /// <summary>是否成交量上涨（用于柱子颜色）</summary>
    public bool IsVolumeUp { get; set; } = true;

    /// <summary>涨跌幅 %（计算属性）</summary>
    public double ChangePercent => BaselinePrice > 0 ? (ActualPrice - BaselinePrice) / BaselinePrice * 100 : 0;

    /// <summary>Tooltip 显示的时间文本：HH:mm</summary>
    public string TimeLabel => Time.ToString("HH:mm");

    /// <summary>基准价（昨收或当期开盘价）</summary>
    public double BaselinePrice { get; set; }
}
