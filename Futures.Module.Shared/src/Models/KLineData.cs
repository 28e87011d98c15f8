/*
 * Builds daily candle bars from futures or option quotes and prepares them for charting.
 * FromFutures and FromOption map a quote the same way and turn null prices into 0. Normalize then
 * drops bars whose high, low or close is not above zero, orders the rest by date and fills each
 * bar's change from the previous close. KLineVolumePoint is the matching volume-bar point.
 */
using Futures.Core.Models;
using LiveChartsCore.Defaults;

namespace Futures.Module.Shared.Models;

/// <summary>futures_daily_quote 一行 / 通用化 K 线条（期货、合约）</summary>
public class KLineBar
{
    public DateTime Date { get; set; }
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    public double Volume { get; set; }
    public double? OpenInterest { get; set; }

    /// <summary>涨跌幅 %（相对昨收，由调用方计算后赋入）</summary>
    public double ChangePercent { get; set; }

    /// <summary>
    /// A flat bar, with Close equal to Open, counts as up.
    /// </summary>
    public bool IsUp => Close >= Open;

    /// <summary>
    /// Open interest that is not above zero becomes null rather than 0.
    /// </summary>
    public static KLineBar FromFutures(FuturesDailyQuote q) => new()
    {
        Date = q.TradeDate,
        Open = (double)(q.Open ?? 0),
        High = (double)(q.High ?? 0),
        Low = (double)(q.Low ?? 0),
        Close = (double)(q.Close ?? 0),
        Volume = q.Volume,
        OpenInterest = q.OpenInterest > 0 ? (double)q.OpenInterest : null,
    };

    public static KLineBar FromOption(OptionDailyQuote q) => new()
    {
        Date = q.TradeDate,
        Open = (double)(q.Open ?? 0),
        High = (double)(q.High ?? 0),
        Low = (double)(q.Low ?? 0),
        Close = (double)(q.Close ?? 0),
        Volume = q.Volume,
        OpenInterest = q.OpenInterest > 0 ? (double)q.OpenInterest : null,
    };

    /// <summary>按日期升序排列并计算涨跌幅</summary>
    public static List<KLineBar> Normalize(IEnumerable<KLineBar> bars)
    {
        var list = bars.Where(b => b.High > 0 && b.Low > 0 && b.Close > 0)
                       .OrderBy(b => b.Date)
                       .ToList();
        for (int i = 0; i < list.Count; i++)
        {
            var prev = i > 0 ? list[i - 1].Close : 0;
            // The first bar gets 0; closes of 100 then 102 give the second bar 2.
            list[i].ChangePercent = prev > 0 ? (list[i].Close - prev) / prev * 100 : 0;
        }
        return list;
    }
}

/// <summary>K 线量柱图数据点：X=日期, Y=成交量, IsUp 着色</summary>
public class KLineVolumePoint : ObservablePoint
{
    public bool IsUp { get; set; } = true;
    public DateTime Date { get; set; }

    public KLineVolumePoint() { }
    public KLineVolumePoint(double x, double y) : base(x, y) { }

    /// <summary>
    /// A null Y reads as zero volume.
    /// </summary>
    public double Volume => Y ?? 0;
}
