/*
 * Describes a strategy as display text plus a set of numeric factor weights, and keeps two
 * process-wide collections of them: a built-in library created lazily on first access, and a
 * mutable list of user variants guarded by a shared lock. Variants are meant to come from Clone,
 * which copies every property so the copy can be edited without touching the shared built-in
 * instance. AllWithCustom joins both collections into a fresh list under that lock, with built-ins
 * first.
 */
namespace Futures.Core.Models;

/// <summary>
/// 策略库条目 — 定义策略名称、权重因子和关键词用于自动识别市场状态对应的最匹配策略
/// </summary>
public class FuturesStrategy
{
    /// <summary>
    /// Built-in entries use Ids 1 to 14. Clone copies Id unchanged, so a variant keeps its source's
    /// Id unless the caller assigns a new one. Nothing here rejects duplicate Ids across All and
    /// CustomVariants.
    /// </summary>
    public int Id { get; set; }

    // 策略标识
    public string Name { get; set; } = "";
    /// <summary>
    /// Several built-ins share a category, for example Ids 10, 13 and 14, so Category groups
    /// entries rather than identifying one.
    /// </summary>
    public string Category { get; set; } = "";

    // 策略内容
    public string Construction { get; set; } = "";
    /// <summary>
    /// Construction and Scenario are free text for display; no property or method in this class
    /// reads them.
    /// </summary>
    public string Scenario { get; set; } = "";

    // 市场特征权重因子 (0-1), 用于多维匹配计算
    public double BullishWeight { get; set; }       // 多头偏向特征权重
    /// <summary>
    /// In the built-in long/short pairs the weights mirror each other. The bullish entry's
    /// BullishWeight, BackwardationWeight, ReceiptDecreaseWeight, RankingBullishWeight and
    /// SeatBullishWeight reappear as the bearish entry's BearishWeight, ContangoWeight,
    /// ReceiptIncreaseWeight, RankingBearishWeight and SeatBearishWeight, as in Ids 1/2, 4/5, 6/7,
    /// 8/9 and 11/12.
    /// </summary>
    public double BearishWeight { get; set; }       // 空头偏向特征权重
    public double NeutralWeight { get; set; }       // 中性/震荡特征权重
    public double BackwardationWeight { get; set; } // Backwardation权重
    public double ContangoWeight { get; set; }      // Contango权重
    public double ReceiptDecreaseWeight { get; set; } // 仓单减少权重
    public double ReceiptIncreaseWeight { get; set; } // 仓单增加权重
    public double RankingBullishWeight { get; set; } // 多头集中权重
    public double RankingBearishWeight { get; set; } // 空头集中权重
    /// <summary>
    /// SpreadDeviationWeight is highest (1.0) for Ids 13 and 14, 0.9 for the reversal entries 4 and
    /// 5, and 0.5 for Id 10. The trend, swing, batching and event entries leave it at 0.
    /// </summary>
    public double SpreadDeviationWeight { get; set; } // 价差偏离权重
    public double SeatBullishWeight { get; set; }   // 席位连续增净多权重
    public double SeatBearishWeight { get; set; }   // 席位连续增净空权重

    // 宏观因子权重
    public double MacroWeight { get; set; }         // 宏观事件策略权重

    // 策略复杂度 (0=极简, 1=简单, 2=中等, 3=复杂, 4=高级, 5=专家级)
    public int Complexity { get; set; } = 1;

    // 自定义变体支持 (M1 & S4)
    public bool IsCustom { get; set; }              // 是否为用户自定义变体
    /// <summary>
    /// Clone copies IsCustom and SourceId as they are. A clone of a built-in therefore still reads
    /// IsCustom false and SourceId 0 until the caller sets both.
    /// </summary>
    public int SourceId { get; set; }               // 派生来源策略ID (0=原生策略)

    /// <summary>克隆创建自定义变体 (M1 & S4)</summary>
    public FuturesStrategy Clone()
    {
        // Every property is copied into a new instance. The strings are shared references, but
        // strings are immutable, so editing any property of the clone leaves the original
        // untouched. A property added to the class must also be added here, or clones fall back to
        // its default (0, empty string, or Complexity 1).
        return new FuturesStrategy
        {
            Id = Id,
            Name = Name,
            Category = Category,
            Construction = Construction,
            Scenario = Scenario,
            BullishWeight = BullishWeight,
            BearishWeight = BearishWeight,
            NeutralWeight = NeutralWeight,
            BackwardationWeight = BackwardationWeight,
            ContangoWeight = ContangoWeight,
            ReceiptDecreaseWeight = ReceiptDecreaseWeight,
            ReceiptIncreaseWeight = ReceiptIncreaseWeight,
            RankingBullishWeight = RankingBullishWeight,
            RankingBearishWeight = RankingBearishWeight,
            SpreadDeviationWeight = SpreadDeviationWeight,
            SeatBullishWeight = SeatBullishWeight,
            SeatBearishWeight = SeatBearishWeight,
            MacroWeight = MacroWeight,
            Complexity = Complexity,
            IsCustom = IsCustom,
            SourceId = SourceId
        };
    }

    /// <summary>
    /// 内置策略库与用户自定义变体合并后的列表。
    /// </summary>
    public static List<FuturesStrategy> AllWithCustom
    {
        get
        {
            // Holding CustomVariantsLock keeps CustomVariants from changing during the copy, but
            // only if code that adds or removes variants takes the same lock.
            lock (CustomVariantsLock)
            {
                // ToList materializes the result inside the lock; Concat is lazy and would
                // otherwise enumerate CustomVariants after the lock is released. The result is a
                // new list with built-ins in Id order followed by variants in insertion order. Its
                // elements are the same shared instances, so edit a Clone rather than an item
                // taken from this list.
                return All.Concat(CustomVariants).ToList();
            }
        }
    }

    /// <summary>自定义变体线程安全锁</summary>
    public static object CustomVariantsLock { get; } = new();

    /// <summary>用户定义的自定义策略变体</summary>
    public static List<FuturesStrategy> CustomVariants { get; } = new();

    /// <summary>
    /// Lazy defers CreateAll until All is first read and runs it once. With the default
    /// constructor, concurrent first reads still run the factory only once, so every caller
    /// receives the same list and the same strategy objects.
    /// </summary>
    private static readonly Lazy<List<FuturesStrategy>> _all = new(() => CreateAll());

    /// <summary>
    /// Returns the shared list itself, not a copy. Adding to it or changing an entry's weights
    /// alters the library for every later caller, including AllWithCustom.
    /// </summary>
    public static List<FuturesStrategy> All => _all.Value;

    /// <summary>
    /// Builds 14 entries with Ids 1 to 14 in order. Any weight left out of an initializer stays 0,
    /// so MacroWeight is non-zero only for Ids 11 to 14 (0.9 for 11 and 12, 0.3 for 13 and 14). All
    /// weights lie between 0 and 1.0, and Complexity runs from 2 to 5.
    /// </summary>
    private static List<FuturesStrategy> CreateAll() => new()
    {
        // ── 基础策略 ──
        new()
        {
            // Each entry's weights read as a profile. Here BullishWeight is 1.0,
            // BackwardationWeight 0.9, RankingBullishWeight and SeatBullishWeight 0.8,
            // ReceiptDecreaseWeight 0.7, and every bearish-side factor is 0. Ids 3 and 10 weight
            // both sides equally. Ids 13 and 14 carry identical weights and differ only in text,
            // so weights alone cannot tell them apart.
            Id = 1, Name = "趋势跟踪-多头", Category = "趋势跟踪",
            Construction = "期限结构Backwardation + 席位连续增净多 + 仓单减少时，回调至关键技术位分批做多",
            Scenario = "Backwardation + 多头席位增仓 + 仓单减少共振，趋势明确看多",
            BullishWeight = 1.0, BearishWeight = 0, NeutralWeight = 0,
            BackwardationWeight = 0.9, ContangoWeight = 0,
            ReceiptDecreaseWeight = 0.7, ReceiptIncreaseWeight = 0,
            RankingBullishWeight = 0.8, RankingBearishWeight = 0,
            SpreadDeviationWeight = 0,
            SeatBullishWeight = 0.8, SeatBearishWeight = 0,
            Complexity = 2
        },
        new()
        {
            Id = 2, Name = "趋势跟踪-空头", Category = "趋势跟踪",
            Construction = "期限结构Contango + 席位连续增净空 + 仓单增加时，反弹至阻力位分批做空",
            Scenario = "Contango + 空头席位增仓 + 仓单增加共振，趋势明确看空",
            BullishWeight = 0, BearishWeight = 1.0, NeutralWeight = 0,
            BackwardationWeight = 0, ContangoWeight = 0.9,
            ReceiptDecreaseWeight = 0, ReceiptIncreaseWeight = 0.7,
            RankingBullishWeight = 0, RankingBearishWeight = 0.8,
            SpreadDeviationWeight = 0,
            SeatBullishWeight = 0, SeatBearishWeight = 0.8,
            Complexity = 2
        },
        new()
        {
            Id = 3, Name = "趋势跟踪-顺势加仓", Category = "趋势跟踪",
            Construction = "确认趋势后，采用金字塔加仓法：首次建仓30%，突破关键位加仓30%，回踩确认加仓40%",
            Scenario = "趋势明确但位置不佳时，分批入场降低平均成本",
            BullishWeight = 0.7, BearishWeight = 0.7, NeutralWeight = 0,
            BackwardationWeight = 0.6, ContangoWeight = 0.6,
            ReceiptDecreaseWeight = 0.5, ReceiptIncreaseWeight = 0.5,
            RankingBullishWeight = 0.6, RankingBearishWeight = 0.6,
            SpreadDeviationWeight = 0,
            SeatBullishWeight = 0.6, SeatBearishWeight = 0.6,
            Complexity = 3
        },
        new()
        {
            Id = 4, Name = "反转交易-做多", Category = "反转交易",
            Construction = "价差Z<-2显著偏低 + 持仓排名多头集中度>50% + 仓单减少时，逆势做多等待均值回归",
            Scenario = "价差异常偏低，持仓集中度偏高，可能出现空头回补反弹",
            BullishWeight = 0.8, BearishWeight = 0, NeutralWeight = 0.2,
            BackwardationWeight = 0, ContangoWeight = 0.3,
            ReceiptDecreaseWeight = 0.6, ReceiptIncreaseWeight = 0,
            RankingBullishWeight = 0.7, RankingBearishWeight = 0,
            SpreadDeviationWeight = 0.9,
            SeatBullishWeight = 0.6, SeatBearishWeight = 0,
            Complexity = 3
        },
        new()
        {
            Id = 5, Name = "反转交易-做空", Category = "反转交易",
            Construction = "价差Z>2显著偏高 + 持仓排名空头集中度>50% + 仓单增加时，逆势做空等待均值回归",
            Scenario = "价差异常偏高，空头集中度偏高，可能出现多头踩踏回落",
            BullishWeight = 0, BearishWeight = 0.8, NeutralWeight = 0.2,
            BackwardationWeight = 0.3, ContangoWeight = 0,
            ReceiptDecreaseWeight = 0, ReceiptIncreaseWeight = 0.6,
            RankingBullishWeight = 0, RankingBearishWeight = 0.7,
            SpreadDeviationWeight = 0.9,
            SeatBullishWeight = 0, SeatBearishWeight = 0.6,
            Complexity = 3
        },
        new()
        {
            Id = 6, Name = "波段交易-区间低吸", Category = "波段交易",
            Construction = "正GEX集中区下方 + 基差正(现货升水) + PCR偏多时，在支撑位附近低吸做多",
            Scenario = "GEX正Gamma支撑明显，现货升水提供安全边际，适合震荡偏多行情",
            BullishWeight = 0.7, BearishWeight = 0, NeutralWeight = 0.3,
            BackwardationWeight = 0.5, ContangoWeight = 0,
            ReceiptDecreaseWeight = 0.4, ReceiptIncreaseWeight = 0,
            RankingBullishWeight = 0.5, RankingBearishWeight = 0,
            SpreadDeviationWeight = 0,
            SeatBullishWeight = 0.4, SeatBearishWeight = 0,
            Complexity = 2
        },
        new()
        {
            Id = 7, Name = "波段交易-区间高抛", Category = "波段交易",
            Construction = "负GEX集中区上方 + 基差负(现货贴水) + PCR偏空时，在阻力位附近高抛做空",
            Scenario = "GEX负Gamma压制明显，现货贴水表明供需宽松，适合震荡偏空行情",
            BullishWeight = 0, BearishWeight = 0.7, NeutralWeight = 0.3,
            BackwardationWeight = 0, ContangoWeight = 0.5,
            ReceiptDecreaseWeight = 0, ReceiptIncreaseWeight = 0.4,
            RankingBullishWeight = 0, RankingBearishWeight = 0.5,
            SpreadDeviationWeight = 0,
            SeatBullishWeight = 0, SeatBearishWeight = 0.4,
            Complexity = 2
        },
        new()
        {
            Id = 8, Name = "分批建仓-多头", Category = "分批建仓",
            Construction = "先建30%底仓，若回调2%加仓30%，再跌2%加仓40%，止损设在总成本下方3%，止盈分批设在关键GEX位",
            Scenario = "看多但不确定最佳入场点，通过分批降低风险",
            BullishWeight = 0.8, BearishWeight = 0, NeutralWeight = 0.2,
            BackwardationWeight = 0.5, ContangoWeight = 0,
            ReceiptDecreaseWeight = 0.4, ReceiptIncreaseWeight = 0,
            RankingBullishWeight = 0.5, RankingBearishWeight = 0,
            SpreadDeviationWeight = 0,
            SeatBullishWeight = 0.4, SeatBearishWeight = 0,
            Complexity = 4
        },
        new()
        {
            Id = 9, Name = "分批建仓-空头", Category = "分批建仓",
            Construction = "先建30%底仓，若反弹2%加仓30%，再涨2%加仓40%，止损设在总成本上方3%，止盈分批设在关键GEX位",
            Scenario = "看空但不确定最佳入场点，通过分批降低风险",
            BullishWeight = 0, BearishWeight = 0.8, NeutralWeight = 0.2,
            BackwardationWeight = 0, ContangoWeight = 0.5,
            ReceiptDecreaseWeight = 0, ReceiptIncreaseWeight = 0.4,
            RankingBullishWeight = 0, RankingBearishWeight = 0.5,
            SpreadDeviationWeight = 0,
            SeatBullishWeight = 0, SeatBearishWeight = 0.4,
            Complexity = 4
        },
        new()
        {
            Id = 10, Name = "跨期套利", Category = "套利",
            Construction = "当Backwardation/Contango极端时，做多近月+做空远月(或反向)，等待价差回归",
            Scenario = "期限结构异常陡峭时，做价差回归的统计套利",
            BullishWeight = 0.5, BearishWeight = 0.5, NeutralWeight = 0.5,
            BackwardationWeight = 0.8, ContangoWeight = 0.8,
            ReceiptDecreaseWeight = 0.3, ReceiptIncreaseWeight = 0.3,
            RankingBullishWeight = 0, RankingBearishWeight = 0,
            SpreadDeviationWeight = 0.5,
            SeatBullishWeight = 0, SeatBearishWeight = 0,
            Complexity = 5
        },
        new()
        {
            Id = 11, Name = "事件驱动-做多", Category = "事件驱动",
            Construction = "宏观高影响事件（USDA/OPEC+/FOMC）前布局做多，事件公布后获利了结",
            Scenario = "重要宏观事件前市场预期一致，提前布局等待消息落地兑现",
            BullishWeight = 0.6, BearishWeight = 0, NeutralWeight = 0.4,
            BackwardationWeight = 0.4, ContangoWeight = 0,
            ReceiptDecreaseWeight = 0.3, ReceiptIncreaseWeight = 0,
            RankingBullishWeight = 0.4, RankingBearishWeight = 0,
            SpreadDeviationWeight = 0,
            SeatBullishWeight = 0.3, SeatBearishWeight = 0,
            MacroWeight = 0.9,
            Complexity = 3
        },
        new()
        {
            Id = 12, Name = "事件驱动-做空", Category = "事件驱动",
            Construction = "宏观高影响事件前布局做空，事件公布后获利了结",
            Scenario = "重要宏观事件前市场过度乐观，提前做空等待预期差回归",
            BullishWeight = 0, BearishWeight = 0.6, NeutralWeight = 0.4,
            BackwardationWeight = 0, ContangoWeight = 0.4,
            ReceiptDecreaseWeight = 0, ReceiptIncreaseWeight = 0.3,
            RankingBullishWeight = 0, RankingBearishWeight = 0.4,
            SpreadDeviationWeight = 0,
            SeatBullishWeight = 0, SeatBearishWeight = 0.3,
            MacroWeight = 0.9,
            Complexity = 3
        },

        // ── 跨品种套利策略 ──
        new()
        {
            Id = 13, Name = "跨品种套利-做多价差", Category = "套利",
            Construction = "配对品种价差Z<-2显著偏低时做多价差（买A卖B），等待价差均值回归至Z≈0",
            Scenario = "配对品种价差Z-score<-2，价差历史低位可做多价差回归",
            BullishWeight = 0.5, BearishWeight = 0.5, NeutralWeight = 0.5,
            BackwardationWeight = 0.3, ContangoWeight = 0.3,
            ReceiptDecreaseWeight = 0, ReceiptIncreaseWeight = 0,
            RankingBullishWeight = 0, RankingBearishWeight = 0,
            SpreadDeviationWeight = 1.0,
            SeatBullishWeight = 0, SeatBearishWeight = 0,
            MacroWeight = 0.3,
            Complexity = 5
        },
        new()
        {
            Id = 14, Name = "跨品种套利-做空价差", Category = "套利",
            Construction = "配对品种价差Z>2显著偏高时做空价差（卖A买B），等待价差均值回归至Z≈0",
            Scenario = "配对品种价差Z-score>2，价差历史高位可做空价差回归",
            BullishWeight = 0.5, BearishWeight = 0.5, NeutralWeight = 0.5,
            BackwardationWeight = 0.3, ContangoWeight = 0.3,
            ReceiptDecreaseWeight = 0, ReceiptIncreaseWeight = 0,
            RankingBullishWeight = 0, RankingBearishWeight = 0,
            SpreadDeviationWeight = 1.0,
            SeatBullishWeight = 0, SeatBearishWeight = 0,
            MacroWeight = 0.3,
            Complexity = 5
        },
    };
}
