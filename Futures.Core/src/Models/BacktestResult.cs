namespace Futures.Core.Models;

/// <summary>
/// 回测结果
/// </summary>
public class BacktestResult
{
    public int TotalTrades => Trades.Count;
    public int WinningTrades => Trades.Count(t => t.PnL > 0);
    /// <summary>
    /// Break-even trades with PnL of 0 count as losses here. AvgLossPnL, however, only averages
    /// trades with PnL below 0, so the two sets differ.
    /// </summary>
    public int LosingTrades => Trades.Count(t => t.PnL <= 0);
    /// <summary>
    /// This is a percentage from 0 to 100, not a fraction. For example, 3 wins out of 4 trades
    /// gives 75.
    /// </summary>
    public double WinRate => TotalTrades > 0 ? (double)WinningTrades / TotalTrades * 100 : 0;
    public decimal TotalPnL => Trades.Sum(t => t.PnL);
    /// <summary>
    /// This value is stored as set and not derived from Trades. The same holds for the other
    /// settable metrics below.
    /// </summary>
    public decimal MaxDrawdown { get; set; }
    public double ProfitFactor
    {
        get
        {
            var grossProfit = (double)Trades.Where(t => t.PnL > 0).Sum(t => t.PnL);
            // Break-even trades are left out of both gross sums, so they never change the factor.
            var grossLoss = Math.Abs((double)Trades.Where(t => t.PnL < 0).Sum(t => t.PnL));
            // A gross loss of a cent or less counts as no loss. This keeps the ratio from blowing
            // up on rounding dust. It gives infinity when there is profit and 0 when there is
            // neither profit nor loss.
            if (grossLoss <= 0.01)
                return grossProfit > 0 ? double.PositiveInfinity : 0;
            return grossProfit / grossLoss;
        }
    }
    public double SharpeRatio { get; set; }
    public decimal FinalCapital { get; set; }
    public decimal TotalCommission { get; set; }
    public List<BacktestTrade> Trades { get; set; } = [];
    public BacktestConfig Config { get; set; } = new();
    public DateTime RunTime { get; set; } = DateTime.Now;

    // ── Advanced metrics ──────────────────────────────────────────

    /// <summary>
    /// Sortino ratio using downside deviation
    /// </summary>
    public double SortinoRatio { get; set; }

    /// <summary>
    /// Calmar ratio = annualized return / max drawdown
    /// </summary>
    public double CalmarRatio { get; set; }

    /// <summary>
    /// Sterling ratio (Calmar variant: return / average of worst N drawdowns)
    /// </summary>
    public double SterlingRatio { get; set; }

    /// <summary>
    /// Omega ratio = ratio of gains above threshold to losses below threshold
    /// </summary>
    public double OmegaRatio { get; set; }

    /// <summary>
    /// K-ratio - measures consistency of returns
    /// </summary>
    public double KRatio { get; set; }

    /// <summary>
    /// Maximum consecutive losing trades count
    /// </summary>
    public int MaxConsecutiveLosses { get; set; }

    /// <summary>
    /// Maximum consecutive winning trades count
    /// </summary>
    public int MaxConsecutiveWins { get; set; }

    /// <summary>
    /// Average win across all winning trades
    /// </summary>
    public decimal AvgWinPnL => WinningTrades > 0
        ? Trades.Where(t => t.PnL > 0).Average(t => t.PnL)
        : 0;

    /// <summary>
    /// Average loss across all losing trades
    /// </summary>
    public decimal AvgLossPnL => Trades.Any(t => t.PnL < 0)
        ? Trades.Where(t => t.PnL < 0).Average(t => t.PnL)
        : 0;

    /// <summary>
    /// Win/Loss ratio = average win / average loss
    /// </summary>
    public double WinLossRatio => AvgLossPnL != 0
        ? (double)Math.Abs(AvgWinPnL / AvgLossPnL)
        : 0;

    /// <summary>
    /// Standard deviation of per-trade returns
    /// </summary>
    public double ReturnStdDev { get; set; }

    /// <summary>
    /// Skewness of return distribution
    /// </summary>
    public double ReturnSkewness { get; set; }

    /// <summary>
    /// Excess kurtosis of return distribution
    /// </summary>
    public double ReturnKurtosis { get; set; }

    /// <summary>
    /// 95% Value-at-Risk (historical, absolute value)
    /// </summary>
    public decimal VaR95 { get; set; }

    /// <summary>
    /// 95% Conditional Value-at-Risk (Expected Shortfall)
    /// </summary>
    public decimal CVaR95 { get; set; }

    /// <summary>
    /// Average holding period in days across all closed trades
    /// </summary>
    public double AvgHoldingDays => Trades.Any(t => t.ExitTime.HasValue)
        ? Trades.Where(t => t.ExitTime.HasValue).Average(t => t.HoldingDays)
        : 0;

    /// <summary>
    /// Rolling 3-month Sharpe ratio
    /// </summary>
    public double RollingSharpe3M { get; set; }

    /// <summary>
    /// Rolling 6-month Sharpe ratio
    /// </summary>
    public double RollingSharpe6M { get; set; }

    /// <summary>
    /// Monthly win rate: percentage of months with positive PnL
    /// </summary>
    public double MonthlyWinRate { get; set; }

    /// <summary>
    /// Best single calendar month return percentage
    /// </summary>
    public decimal BestMonthReturn { get; set; }

    /// <summary>
    /// Worst single calendar month return percentage
    /// </summary>
    public decimal WorstMonthReturn { get; set; }

    /// <summary>
    /// True if this result comes from a Walk-Forward analysis
    /// </summary>
    public bool IsWalkForwardResult { get; set; }

    /// <summary>
    /// Walk-forward stability ratio = OOS_Sharpe / IS_Sharpe
    /// </summary>
    public double WalkForwardStability { get; set; }
}
