/*
 * Collects the trials of a parameter grid search and ranks them by CompositeScore on demand. The
 * best, worst, top-N, median and stability values are recomputed from Trials on every read, so
 * they follow any change to the list. Each of these sorts the whole list again.
 */
using System.Linq;

namespace Futures.Core.Models
{
    /// <summary>
    /// 单次优化尝试结果
    /// </summary>
    public class OptimizationTrial
    {
        /// <summary>优化参数组合</summary>
        public Dictionary<string, double> Parameters { get; set; } = new();
        /// <summary>回测结果</summary>
        public BacktestResult Result { get; set; } = new();
        /// <summary>综合评分（用于排名）</summary>
        public double CompositeScore { get; set; }
        /// <summary>排名</summary>
        public int Rank { get; set; }
    }

    /// <summary>
    /// 网格搜索参数优化结果
    /// </summary>
    public class GridOptimizationResult
    {
        /// <summary>品种编码</summary>
        public string ProductId { get; set; } = "";
        /// <summary>策略名称</summary>
        public string StrategyName { get; set; } = "";
        /// <summary>优化试验总次数</summary>
        public int TotalTrialsEvaluated => Trials.Count;
        /// <summary>最佳参数组合</summary>
        public OptimizationTrial? BestTrial => Trials.OrderByDescending(t => t.CompositeScore).FirstOrDefault();
        /// <summary>最差参数组合</summary>
        public OptimizationTrial? WorstTrial => Trials.OrderByDescending(t => t.CompositeScore).LastOrDefault();
        /// <summary>所有试验结果</summary>
        public List<OptimizationTrial> Trials { get; set; } = new();
        /// <summary>中位数评分</summary>
        public double MedianScore
        {
            get
            {
                // An empty trial list gives a median of 0, which in turn makes ScoreStability 0.
                if (Trials.Count == 0) return 0;
                var scores = Trials.Select(t => t.CompositeScore).OrderBy(s => s).ToList();
                int mid = scores.Count / 2;
                // An even count averages the two middle scores: for 1, 3, 5, 9, mid is 2 and the
                // result is (3 + 5) / 2 = 4. An odd count takes the single middle score.
                return scores.Count % 2 == 0 ? (scores[mid - 1] + scores[mid]) / 2.0 : scores[mid];
            }
        }
        /// <summary>最佳评分 / 中位数 评分</summary>
        public double ScoreStability => MedianScore > 0 && BestTrial != null ? BestTrial.CompositeScore / MedianScore : 0;
        /// <summary>运行时间</summary>
        public DateTime RunTime { get; set; } = DateTime.Now;

        /// <summary>
        /// 获取前 N 个最佳参数组合
        /// </summary>
        public List<OptimizationTrial> GetTopTrials(int n = 5)
        {
            // Sorts descending by score into a new list. If n exceeds the count, every trial is
            // returned, and tied scores keep their list order because OrderByDescending is stable.
            return Trials.OrderByDescending(t => t.CompositeScore).Take(n).ToList();
        }
    }
}
