namespace Futures.Core.Models
{
    /// <summary>
    /// 回测配置参数
    /// </summary>
    public class BacktestConfig
    {
        /// <summary>品种编码</summary>
        public string ProductId { get; set; } = "";

        /// <summary>回测开始日期</summary>
        public DateTime StartDate { get; set; } = DateTime.Now.AddMonths(-6);

        /// <summary>回测结束日期</summary>
        public DateTime EndDate { get; set; } = DateTime.Now;

        /// <summary>初始资金</summary>
        public decimal InitialCapital { get; set; } = 100000m;

        /// <summary>每笔仓位占比（以初始资金为基数）</summary>
        public decimal PositionSizeFraction { get; set; } = 0.2m;

        /// <summary>手续费率（往返，例如 0.0003 = 万分之3）</summary>
        public decimal CommissionRate { get; set; } = 0.0003m;

        /// <summary>合约乘数</summary>
        public int Multiplier { get; set; } = 1;

        /// <summary>滑点（相对价格比例）</summary>
        public decimal SlippageRate { get; set; } = 0.001m;

        /// <summary>是否仅使用主力合约数据</summary>
        public bool MainContractOnly { get; set; } = true;

        /// <summary>策略名称</summary>
        public string StrategyName { get; set; } = "";

        /// <summary>策略评分阈值（> 此值才触发入场）</summary>
        public double MultiFactorThreshold { get; set; } = 7.0;

        /// <summary>策略 ID</summary>
        public int StrategyId { get; set; } = 0;

        /// <summary>所选模板的参数，如 fast/slow、period（缺省时用各策略的默认值）</summary>
        public Dictionary<string, object> Parameters { get; set; } = new();

        /// <summary>手续费配置</summary>
        public FeeConfig? FeeConfig { get; set; }

        /// <summary>最大持仓天数</summary>
        public int MaxHoldingDays { get; set; } = 0;

        // === 止损参数 ===
        /// <summary>止损方法：fixed_pct / atr / trailing_pct / trailing_atr</summary>
        public string StopLossMethod { get; set; } = "fixed_pct";
        /// <summary>固定止损百分比（fixed_pct / trailing_pct 模式下使用）</summary>
        public decimal FixedStopLossPct { get; set; } = 0.05m;
        /// <summary>ATR 止损乘数（atr / trailing_atr 模式下使用）</summary>
        public double AtrStopMultiplier { get; set; } = 2.0;
        /// <summary>ATR 计算周期</summary>
        public int AtrPeriod { get; set; } = 14;
        /// <summary>追踪止损百分比（trailing_pct 模式下使用）</summary>
        public decimal TrailingStopPct { get; set; } = 0.03m;
        /// <summary>ATR 追踪止损乘数（trailing_atr 模式下使用）</summary>
        public double TrailingAtrMultiplier { get; set; } = 1.5;

        // === 止盈参数 ===
        /// <summary>止盈方法：fixed_pct / atr / partial / trailing</summary>
        public string TakeProfitMethod { get; set; } = "fixed_pct";
        /// <summary>固定止盈百分比</summary>
        public decimal FixedTakeProfitPct { get; set; } = 0.08m;
        /// <summary>ATR 止盈乘数</summary>
        public double TakeProfitAtrMultiplier { get; set; } = 3.0;
        /// <summary>分批止盈比例</summary>
        public decimal PartialTpFraction { get; set; } = 0.3m;
        /// <summary>第一目标止盈百分比</summary>
        public decimal PartialTp1Pct { get; set; } = 0.04m;
        /// <summary>第二目标止盈百分比</summary>
        public decimal PartialTp2Pct { get; set; } = 0.07m;

        // === 走前验证参数 ===
        /// <summary>训练窗口大小（bar 数）</summary>
        public int WalkForwardWindowSize { get; set; } = 126;
        /// <summary>测试窗口大小（bar 数）</summary>
        public int WalkForwardTestSize { get; set; } = 21;
        /// <summary>走前窗口数量</summary>
        public int WalkForwardWindows { get; set; } = 0;

        // === 参数优化范围 ===
        /// <summary>评分阈值扫描范围</summary>
        public double[] OptimizationThresholds { get; set; } = new[] { 5.0, 6.0, 7.0, 8.0 };
        /// <summary>固定止损百分比扫描范围</summary>
        public decimal[] OptimizationStopLossPcts { get; set; } = new[] { 0.03m, 0.05m, 0.07m, 0.10m };
        /// <summary>追踪止损百分比扫描范围</summary>
        public decimal[] OptimizationTrailingPcts { get; set; } = new[] { 0.02m, 0.03m, 0.05m };
        /// <summary>ATR 乘数扫描范围</summary>
        public double[] OptimizationAtrMultipliers { get; set; } = new[] { 1.5, 2.0, 3.0, 4.0 };

        // === 跨品种套利参数 ===
        /// <summary>配对品种编码（空 = 单品种回测）</summary>
        public string SpreadProductId { get; set; } = "";
        /// <summary>价差 Z-Score 入场阈值</summary>
        public double SpreadEntryZScore { get; set; } = 2.0;
        /// <summary>价差 Z-Score 出场阈值</summary>
        public double SpreadExitZScore { get; set; } = 0.5;
        /// <summary>价差均值回归回看天数</summary>
        public int SpreadLookbackDays { get; set; } = 30;
        /// <summary>主品种侧合约数乘数</summary>
        public int SpreadMultiplierA { get; set; } = 1;
        /// <summary>配对品种侧合约数乘数</summary>
        public int SpreadMultiplierB { get; set; } = 1;
    }
}
