/*
 * A chart point that carries a futures row's symbol, change percent, previous settlement and
 * open-interest figures alongside its x/y position, so chart code can read them back from the
 * point.
 */
using Futures.Core.Models;
using LiveChartsCore.Defaults;

namespace Futures.Module.Futures.ViewModels
{
    /// <summary>图表点数据（OpenInterest=持仓量, DailyOiChange=增仓值）</summary>
    public class ChartPointData : ObservablePoint
    {
        public ChartPointData() { Symbol = ""; }
        public ChartPointData(double x, double y) : base(x, y) { Symbol = ""; }
        public ChartPointData(double x, double y, FuturesListRow row) : base(x, y)
        {
            ChangePercent = row.ChangePercent;
            Symbol = row.Symbol;
            PreSettlement = row.PreSettlement;
            OpenInterest = row.OpenInterest;
            PreOpenInterest = row.PreOpenInterest;
        }
        public decimal? ChangePercent { get; set; }
        public decimal? PreSettlement { get; set; }
        public string Symbol { get; set; } = "";
        public long OpenInterest { get; set; }
        public long PreOpenInterest { get; set; }
        /// <summary>
        /// Yields 0 when the previous open interest is zero or negative, so a missing baseline
        /// never shows as a change equal to the whole position; for example, 1200 against 1000
        /// gives 200.
        /// </summary>
        public long DailyOiChange => PreOpenInterest > 0 ? OpenInterest - PreOpenInterest : 0;
    }
}
