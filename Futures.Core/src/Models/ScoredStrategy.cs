/*
 * A ranked recommendation: the strategy, its total score, reason and execution plan, plus
 * per-factor sub-scores for the recommendation dialog. ScoreBar turns Score into a five-cell text
 * bar.
 */
namespace Futures.Core.Models;

/// <summary>
/// 评分策略
/// </summary>
public class ScoredStrategy
{
    /// <summary>
    /// Strategy and ExecutionPlan have no initializer and stay null until assigned.
    /// </summary>
    public OptionsStrategy Strategy { get; set; }
    public double Score { get; set; }
    public int Rank { get; set; }
    public string Reason { get; set; } = "";
    public StrategyExecutionPlan ExecutionPlan { get; set; }

    // === 评分分解（推荐对话框使用）===
    public double DirectionScore { get; set; }   // 方向匹配度 0~10
    public double VolScore { get; set; }         // 波动率匹配度 0~10
    public double ThetaScore { get; set; }       // Theta 收益可行性 0~10
    public double GammaScore { get; set; }       // Gamma 风险管控 0~10
    public double ComplexityBonus { get; set; }  // 复杂度加分 -10~5
    public bool IsQuadrantStrategy { get; set; }  // 象限分析策略标记

    /// <summary>评分进度条（5格）</summary>
    public string ScoreBar
    {
        get
        {
            // Score is halved and rounded half to even, which is Math.Round's default. A Score of
            // 7 gives 3.5 and then 4 cells, while 5 gives 2.5 and then 2 cells. The clamp keeps
            // negative or over-10 scores within 0..5, so neither string count goes negative.
            int filled = (int)Math.Round(Score / 2.0);
            filled = Math.Clamp(filled, 0, 5);
            return new string('█', filled) + new string('░', 5 - filled);
        }
    }
}
