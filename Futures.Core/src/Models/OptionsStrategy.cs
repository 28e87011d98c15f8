/*
 * Keeps a fixed, in-memory catalogue of 45 option strategies. Each entry pairs Chinese display
 * text (legs, scenario, risk, profit, loss, break-even and suitability) with numeric scores for
 * market direction, volatility change, time decay and gamma, plus a complexity level and a minimum
 * confidence level. CreateAll builds the list the first time All is read, through a lazily
 * initialised static field, and every later read returns that same list. Apart from building and
 * exposing the list, the type has no behaviour. Nothing in it reads, ranks or checks the scores,
 * so any matching rule belongs to the code that consumes All.
 */
using System;
using System.Collections.Generic;

namespace Futures.Core.Models
{
    /// <summary>
    /// 期权策略定义
    /// 用于期权方向预测的策略匹配
    /// </summary>
    public class OptionsStrategy
    {
        /// <summary>
        /// The 45 Ids in the catalogue are distinct, but the setter accepts any value. An instance
        /// made elsewhere keeps 0, and two instances could share an Id. Because Id equals list
        /// position plus one, All[id - 1] finds an entry directly: id 17 reads index 16. Ids
        /// outside 1 to 45 fall outside the list. For example, id 0 gives index -1 and id 46 gives
        /// index 45, and both make the List indexer throw ArgumentOutOfRangeException. A search
        /// that compares Id keeps working even if the list is reordered.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// This is the display name, not a key. Look entries up by Id, because the names are free
        /// text and could be edited.
        /// </summary>
        public string Name { get; set; } = "";
        /// <summary>
        /// The value is a free-text label compared by exact string. The labels used in the
        /// catalogue are "单腿", "垂直价差", "日历价差", "对角价差", "组合", "跨式", "铁式", "反向蝶式", "阶梯", "比率价差",
        /// "鹰式", "双倍" and "合成".
        /// </summary>
        public string Category { get; set; } = "";  // 单腿、垂直价差、日历价差等
        /// <summary>
        /// Legs are described in prose. No strikes, quantities or expiries are stored as data, so
        /// nothing can be priced from this field.
        /// </summary>
        public string Construction { get; set; } = "";
        /// <summary>
        /// Scenario text is not unique and cannot serve as a key. Many entries share it word for
        /// word, for example Ids 11 and 12, Ids 18 and 19, Ids 21 and 23, Ids 26 and 44, and Ids
        /// 24, 25, 36 and 37. Four pairs go further: Ids 11 and 12, 13 and 14, 24 and 25, and 33
        /// and 35 also share all nine weights, Complexity, MinConfidence and Suitability. Any
        /// comparison on the numbers alone ties those pairs, and only Name, Construction and some
        /// of the other text tell them apart.
        /// </summary>
        public string Scenario { get; set; } = "";
        /// <summary>
        /// RiskDescription is also repeated verbatim in places, for example Ids 8 and 9, Ids 13 and
        /// 14, and Ids 32 and 34. Guidance about beginners appears only inside this text, for Ids
        /// 1, 2, 5 and 6, and has no field of its own. Complexity is the nearest numeric field. It
        /// is 1 for Ids 1 and 2, which the text suggests for beginners, and 2 for Ids 5 and 6,
        /// which the text warns beginners about. A filter of Complexity &lt;= 1 therefore keeps
        /// exactly Ids 1 and 2, because no other entry has Complexity 1.
        /// </summary>
        public string RiskDescription { get; set; } = "";
        /// <summary>
        /// MaxProfit, MaxLoss and BreakEven are descriptive text, not numbers. Values such as "无限"
        /// or "行权价 + 权利金" are formulas or words and cannot be parsed into a limit for calculation.
        /// </summary>
        public string MaxProfit { get; set; } = "";
        /// <summary>
        /// MaxLoss text uses two different words for open-ended loss. "无限" appears for losses on a
        /// rise or on either side (Ids 6, 20, 21, 26, 41, 43 and 44), while losses on a fall use
        /// "巨大" (Ids 29, 42 and 45). Id 40 describes its loss in words instead. A search for "无限"
        /// in this field finds seven entries and leaves out the three marked "巨大". Bounded losses
        /// are written either as a premium formula, such as Id 5, or as "有限" with a condition in
        /// parentheses, such as Ids 27, 28 and 31.
        /// </summary>
        public string MaxLoss { get; set; } = "";
        /// <summary>
        /// Some entries give a formula for this field. Others say it depends on volatility or on
        /// the strikes (Ids 11 to 16 and 27), so there is not always a single break-even point to
        /// show.
        /// </summary>
        public string BreakEven { get; set; } = "";
        
        // 匹配权重（0-1），基于信号条件匹配
        public double BullishWeight { get; set; }      // 看涨权重
        /// <summary>
        /// In every entry here, BullishWeight + BearishWeight + NeutralWeight adds up to 1.0. For
        /// example, Id 17 has 0.4 + 0.1 + 0.5 and Id 27 has 0.3 + 0.5 + 0.2. Keep that sum when
        /// adding or editing an entry so the direction weights stay comparable across strategies.
        /// </summary>
        public double BearishWeight { get; set; }      // 看跌权重
        /// <summary>
        /// NeutralWeight is 0.0 only for Ids 1 and 2, the two outright option purchases. It peaks
        /// at 0.8 for Ids 20 to 23. Where BullishWeight equals BearishWeight, as in Ids 11 to 14,
        /// 18 to 25 and 32 to 37, the direction weights carry no tilt up or down. Those entries
        /// differ only in how the share is split between the equal sides and the neutral side. For
        /// example, Id 20 has 0.1 + 0.1 + 0.8 while Id 18 has 0.3 + 0.3 + 0.4, so Id 20 leans far
        /// more to a flat market.
        /// </summary>
        public double NeutralWeight { get; set; }      // 中性/震荡权重
        /// <summary>
        /// The volatility, theta and gamma weights come in up/down or positive/negative pairs that
        /// are scored separately and do not sum to 1. A pair can have both sides non-zero: Id 1 has
        /// GammaPosWeight 0.5 and GammaNegWeight 0.3. A pair can also be all zero on one side: Id 3
        /// has VolUpWeight 0.0. Only the 0 to 1 range is common to all of them.
        /// </summary>
        public double VolUpWeight { get; set; }        // 波动率上升权重
        /// <summary>
        /// No entry has both volatility weights at zero. VolUpWeight tops out at 0.8, only at Id
        /// 18, and VolDownWeight tops out at 0.9, only at Id 20. Ids 18 and 20 are the same
        /// call-plus-put construction, bought in one and sold in the other. They sit on opposite
        /// sides of the pair, 0.8/0.0 against 0.0/0.9, and the two values are not mirrored in size.
        /// Many entries set both sides, for example Id 4 at 0.2/0.2, Id 17 at 0.1/0.4 and Id 24 at
        /// 0.6/0.2. For these, the larger side gives the lean.
        /// </summary>
        public double VolDownWeight { get; set; }      // 波动率下降权重
        /// <summary>
        /// ThetaPos and ThetaNeg are mostly exclusive in the data, with one side at 0.0 for premium
        /// buyers or sellers. Mixed positions such as Ids 4, 7, 15 and 40 set both sides.
        /// </summary>
        public double ThetaPosWeight { get; set; }     // 时间衰减有利权重
        /// <summary>
        /// ThetaNegWeight is 1.0 for Ids 1, 2, 18, 19, 38 and 39, which only buy options, and
        /// ThetaPosWeight is 1.0 for Ids 20 and 21, which only sell them. Every entry has at least
        /// one theta side above zero, so no strategy is described as free of time decay. Besides
        /// the mixed entries already listed, Ids 10, 16, 24, 25, 27, 28, 32, 34, 41, 42 and 43 also
        /// set both sides. Id 32, for instance, has 0.6 favourable against 0.2 unfavourable, while
        /// Id 24 has 0.2 against 0.6.
        /// </summary>
        public double ThetaNegWeight { get; set; }     // 时间衰减不利权重
        /// <summary>
        /// Unlike the volatility and theta pairs, both gamma weights are above zero in every entry,
        /// with values from 0.1 to 0.7. Gamma therefore never marks a strategy as purely one-sided;
        /// only the balance between the two sides differs. GammaPosWeight reaches its highest
        /// value, 0.6, at Ids 18, 24 and 25. Its lowest value, 0.1, appears at Ids 20 and 21, which
        /// are also the only entries with ThetaPosWeight at 1.0.
        /// </summary>
        public double GammaPosWeight { get; set; }     // Gamma有利权重
        /// <summary>
        /// GammaNegWeight reaches 0.7 at Id 20 and 0.6 at Id 21, and drops to 0.1 at Ids 18, 19, 38
        /// and 39. Ids 3, 4, 11 to 17, 42 and 43 set both gamma weights to the same value, so they
        /// show no gamma lean either way. Reading the pair as a difference, GammaPosWeight minus
        /// GammaNegWeight, puts Id 18 at 0.6 - 0.1 = +0.5, Id 20 at 0.1 - 0.7 = -0.6 and each tied
        /// entry at 0.
        /// </summary>
        public double GammaNegWeight { get; set; }     // Gamma不利权重
        /// <summary>
        /// The value is expected to be between 1 and 5, but nothing here enforces that range. The
        /// entries use values from 1 (Ids 1 and 2) up to 5 (Ids 33, 35 and 37).
        /// </summary>
        public int Complexity { get; set; } = 1;   // 复杂程度(1-5)，1=简单，5=复杂
        /// <summary>
        /// The value is expected to be 1, 2 or 3, which is not enforced here. Every entry uses only
        /// those values. Single legs that buy premium outright (Ids 1 and 2) require 2, while the
        /// long straddle and strangle (Ids 18 and 19) require 3.
        /// </summary>
        public int MinConfidence { get; set; } = 1;  // 最低置信度要求(1=低、2=中、3=高)
        /// <summary>
        /// This is a short human summary shown with the strategy. Matching is driven by the numeric
        /// weights and MinConfidence, not by this text.
        /// </summary>
        public string Suitability { get; set; } = ""; // 适合条件描述
        
        /// <summary>
        /// Lazy&lt;T&gt; built with only a factory runs CreateAll at most once, on first access,
        /// even under concurrent first reads. The catalogue therefore costs nothing until used and
        /// is never rebuilt afterwards.
        /// </summary>
        private static readonly Lazy<List<OptionsStrategy>> _all = new(() => CreateAll());
        /// <summary>
        /// Every caller gets the same List instance, not a copy. Adding, removing or reordering
        /// entries, or changing a property through a setter, changes the catalogue for the whole
        /// process. Callers that want their own view should copy first.
        /// </summary>
        public static List<OptionsStrategy> All => _all.Value;

        /// <summary>
        /// Builds the 45 entries in a fixed order. Id runs 1 to 45 with no gaps and matches list
        /// position plus one: Id 1 is at index 0 and Id 45 at index 44. A new entry should take the
        /// next Id and go at the end, or the Id and position no longer line up.
        /// </summary>
        private static List<OptionsStrategy> CreateAll()
        {
            // Entries are grouped by the section comments, but Category on each entry is the real
            // grouping. Ids 36 and 37 sit under the reverse iron section yet carry Category "铁式",
            // the same label as Ids 22 and 23.
            return new List<OptionsStrategy>
            {
                // ===== 单腿策略 =====
                new() {
                    // Every entry sets all nine weights, Complexity and MinConfidence explicitly.
                    // The property defaults only apply to instances created outside this list.
                    Id=1, Name="买入看涨期权", Category="单腿",
                    Construction="买入看涨期权",
                    Scenario="预期标的将上涨时使用",
                    RiskDescription="最大亏损为支付的权利金，收益潜力无限。适合新手入门的基础看涨策略。",
                    MaxProfit="无限", MaxLoss="权利金", BreakEven="行权价 + 权利金",
                    BullishWeight=1.0, BearishWeight=0.0, NeutralWeight=0.0,
                    VolUpWeight=0.3, VolDownWeight=0.0, ThetaPosWeight=0.0, ThetaNegWeight=1.0,
                    GammaPosWeight=0.5, GammaNegWeight=0.3,
                    Complexity=1, MinConfidence=2, Suitability="强烈看涨，适合高置信度场景"
                },
                new() {
                    Id=2, Name="买入看跌期权", Category="单腿",
                    Construction="买入看跌期权",
                    Scenario="预期标的将下跌时使用",
                    RiskDescription="最大亏损为支付的权利金，标的下跌时收益可观。适合新手入门的基础看跌策略。",
                    MaxProfit="标的价格归零时最大（行权价 - 权利金）", MaxLoss="权利金", BreakEven="行权价 - 权利金",
                    BullishWeight=0.0, BearishWeight=1.0, NeutralWeight=0.0,
                    VolUpWeight=0.3, VolDownWeight=0.0, ThetaPosWeight=0.0, ThetaNegWeight=1.0,
                    GammaPosWeight=0.5, GammaNegWeight=0.3,
                    Complexity=1, MinConfidence=2, Suitability="强烈看跌，适合高置信度场景"
                },
                new() {
                    Id=3, Name="备兑看涨", Category="单腿",
                    Construction="持有标的的同时，卖出看涨期权",
                    Scenario="持有标的且预期温和上涨或盘整，希望获取额外权利金收入",
                    RiskDescription="限制上涨收益，若标的大涨将错失利润。最大亏损为标的下跌损失减去权利金收入。",
                    MaxProfit="行权价 - 标的价格 + 权利金", MaxLoss="标的价格 - 权利金（标的价格归零时）", BreakEven="标的价格 - 权利金",
                    BullishWeight=0.6, BearishWeight=0.0, NeutralWeight=0.4,
                    VolUpWeight=0.0, VolDownWeight=0.5, ThetaPosWeight=0.8, ThetaNegWeight=0.0,
                    GammaPosWeight=0.2, GammaNegWeight=0.2,
                    Complexity=2, MinConfidence=1, Suitability="温和看涨/中性，适合收取时间价值"
                },
                new() {
                    Id=4, Name="合成看跌期权", Category="单腿",
                    Construction="做空标的，同时买入看涨期权",
                    Scenario="预期标的下跌，但希望限制上涨风险",
                    RiskDescription="看涨期权保护空头头寸免受过度损失，最大亏损为行权价减去标的卖出价加上权利金。",
                    MaxProfit="标的卖出价 - 行权价 - 权利金（标的大跌时）", MaxLoss="行权价 - 标的卖出价 + 权利金", BreakEven="标的卖出价 - 权利金",
                    BullishWeight=0.0, BearishWeight=0.8, NeutralWeight=0.2,
                    VolUpWeight=0.2, VolDownWeight=0.2, ThetaPosWeight=0.3, ThetaNegWeight=0.5,
                    GammaPosWeight=0.3, GammaNegWeight=0.3,
                    Complexity=3, MinConfidence=2, Suitability="看跌且需要保护，适合中等置信度"
                },
                new() {
                    Id=5, Name="卖出看跌期权", Category="单腿",
                    Construction="卖出看跌期权",
                    Scenario="预期标的不会大跌或将上涨",
                    RiskDescription="收取权利金，但若标的大跌将承担巨额亏损（最大亏损接近行权价）。建议新手谨慎使用。",
                    MaxProfit="权利金", MaxLoss="行权价 - 权利金", BreakEven="行权价 - 权利金",
                    BullishWeight=0.7, BearishWeight=0.0, NeutralWeight=0.3,
                    VolUpWeight=0.0, VolDownWeight=0.6, ThetaPosWeight=0.9, ThetaNegWeight=0.0,
                    GammaPosWeight=0.2, GammaNegWeight=0.5,
                    Complexity=2, MinConfidence=2, Suitability="温和看涨，适合高置信度不跌场景"
                },
                new() {
                    Id=6, Name="卖出看涨期权", Category="单腿",
                    Construction="卖出看涨期权",
                    Scenario="预期标的不会大涨或将下跌",
                    RiskDescription="收取权利金，但若标的大涨将承担无限亏损。风险极高，不建议新手使用。",
                    MaxProfit="权利金", MaxLoss="无限", BreakEven="行权价 + 权利金",
                    BullishWeight=0.0, BearishWeight=0.7, NeutralWeight=0.3,
                    VolUpWeight=0.0, VolDownWeight=0.6, ThetaPosWeight=0.9, ThetaNegWeight=0.0,
                    GammaPosWeight=0.2, GammaNegWeight=0.5,
                    Complexity=2, MinConfidence=2, Suitability="温和看跌，适合高置信度不涨场景"
                },
                
                // ===== 垂直价差策略 =====
                new() {
                    Id=7, Name="看涨牛市价差", Category="垂直价差",
                    Construction="买入较低行权价看涨 + 卖出相同到期日较高行权价看涨",
                    Scenario="预期标的温和上涨",
                    RiskDescription="成本低于单纯买入看涨期权，风险可控。最大亏损为净权利金支出，最大收益有上限。",
                    MaxProfit="(较高行权价 - 较低行权价) - 净权利金", MaxLoss="净权利金支出", BreakEven="较低行权价 + 净权利金",
                    BullishWeight=0.8, BearishWeight=0.0, NeutralWeight=0.2,
                    VolUpWeight=0.2, VolDownWeight=0.3, ThetaPosWeight=0.3, ThetaNegWeight=0.4,
                    GammaPosWeight=0.4, GammaNegWeight=0.3,
                    Complexity=2, MinConfidence=2, Suitability="温和看涨，成本可控，风险有限"
                },
                new() {
                    Id=8, Name="看涨熊市价差", Category="垂直价差",
                    Construction="卖出较低行权价看涨 + 买入相同到期日较高行权价看涨",
                    Scenario="预期标的温和下跌或持平",
                    RiskDescription="收取净权利金。最大亏损为两行权价之差减去权利金收入，最大收益为权利金收入。",
                    MaxProfit="净权利金收入", MaxLoss="(较高行权价 - 较低行权价) - 净权利金", BreakEven="较低行权价 + 净权利金",
                    BullishWeight=0.0, BearishWeight=0.7, NeutralWeight=0.3,
                    VolUpWeight=0.0, VolDownWeight=0.4, ThetaPosWeight=0.7, ThetaNegWeight=0.0,
                    GammaPosWeight=0.3, GammaNegWeight=0.4,
                    Complexity=2, MinConfidence=2, Suitability="温和看跌，收益有限风险可控"
                },
                new() {
                    Id=9, Name="看跌牛市价差", Category="垂直价差",
                    Construction="卖出较高行权价看跌 + 买入相同到期日较低行权价看跌",
                    Scenario="预期标的温和上涨或持平",
                    RiskDescription="收取净权利金。最大亏损为两行权价之差减去权利金收入，最大收益为权利金收入。",
                    MaxProfit="净权利金收入", MaxLoss="(较高行权价 - 较低行权价) - 净权利金", BreakEven="较高行权价 - 净权利金",
                    BullishWeight=0.7, BearishWeight=0.0, NeutralWeight=0.3,
                    VolUpWeight=0.0, VolDownWeight=0.4, ThetaPosWeight=0.7, ThetaNegWeight=0.0,
                    GammaPosWeight=0.3, GammaNegWeight=0.4,
                    Complexity=2, MinConfidence=2, Suitability="温和看涨/中性，收益有限风险可控"
                },
                new() {
                    Id=10, Name="看跌熊市价差", Category="垂直价差",
                    Construction="买入较高行权价看跌 + 卖出相同到期日较低行权价看跌",
                    Scenario="预期标的温和下跌",
                    RiskDescription="成本低于单纯买入看跌期权，风险可控。最大亏损为净权利金支出，最大收益有上限。",
                    MaxProfit="(较高行权价 - 较低行权价) - 净权利金", MaxLoss="净权利金支出", BreakEven="较高行权价 - 净权利金",
                    BullishWeight=0.0, BearishWeight=0.8, NeutralWeight=0.2,
                    VolUpWeight=0.2, VolDownWeight=0.3, ThetaPosWeight=0.3, ThetaNegWeight=0.4,
                    GammaPosWeight=0.4, GammaNegWeight=0.3,
                    Complexity=2, MinConfidence=2, Suitability="温和看跌，成本可控风险有限"
                },
                
                // ===== 日历价差策略 =====
                new() {
                    Id=11, Name="看涨期权日历价差", Category="日历价差",
                    Construction="卖出近期到期看涨 + 买入相同行权价远期到期看涨",
                    Scenario="预期标的近期横盘或小幅波动，波动率将上升",
                    RiskDescription="最大亏损为净权利金支出。近期到期时标的接近行权价时获利最大，时间衰减有利。选择平值保持中性，虚/实值赋予方向性。",
                    MaxProfit="有限（标的接近行权价时最大）", MaxLoss="净权利金支出", BreakEven="依赖于波动率变化",
                    BullishWeight=0.2, BearishWeight=0.2, NeutralWeight=0.6,
                    VolUpWeight=0.5, VolDownWeight=0.0, ThetaPosWeight=0.7, ThetaNegWeight=0.0,
                    GammaPosWeight=0.3, GammaNegWeight=0.3,
                    Complexity=3, MinConfidence=2, Suitability="横盘+波动率上升，适合低波动环境"
                },
                new() {
                    Id=12, Name="看跌期权日历价差", Category="日历价差",
                    Construction="卖出近期到期看跌 + 买入相同行权价远期到期看跌",
                    Scenario="预期标的近期横盘或小幅波动，波动率将上升",
                    RiskDescription="最大亏损为净权利金支出。近期到期时标的接近行权价时获利最大，时间衰减有利。",
                    MaxProfit="有限（标的接近行权价时最大）", MaxLoss="净权利金支出", BreakEven="依赖于波动率变化",
                    BullishWeight=0.2, BearishWeight=0.2, NeutralWeight=0.6,
                    VolUpWeight=0.5, VolDownWeight=0.0, ThetaPosWeight=0.7, ThetaNegWeight=0.0,
                    GammaPosWeight=0.3, GammaNegWeight=0.3,
                    Complexity=3, MinConfidence=2, Suitability="横盘+波动率上升，适合低波动环境"
                },
                new() {
                    Id=13, Name="反向看涨日历价差", Category="日历价差",
                    Construction="买入近期到期看涨 + 卖出相同行权价远期到期看涨",
                    Scenario="预期标的将快速大幅波动，波动率将下降",
                    RiskDescription="收取净权利金或小额支出。近期到期时标的远离行权价时获利，时间衰减不利。波动率下降有利。",
                    MaxProfit="有限（标的远离行权价时最大）", MaxLoss="净权利金支出（标的接近行权价时）", BreakEven="依赖于波动率变化",
                    BullishWeight=0.3, BearishWeight=0.3, NeutralWeight=0.4,
                    VolUpWeight=0.0, VolDownWeight=0.6, ThetaPosWeight=0.0, ThetaNegWeight=0.7,
                    GammaPosWeight=0.4, GammaNegWeight=0.4,
                    Complexity=4, MinConfidence=3, Suitability="大幅波动预期，波动率下降有利"
                },
                new() {
                    Id=14, Name="反向看跌日历价差", Category="日历价差",
                    Construction="买入近期到期看跌 + 卖出相同行权价远期到期看跌",
                    Scenario="预期标的将快速大幅波动，波动率将下降",
                    RiskDescription="收取净权利金或小额支出。近期到期时标的远离行权价时获利，时间衰减不利。波动率下降有利。",
                    MaxProfit="有限（标的远离行权价时最大）", MaxLoss="净权利金支出", BreakEven="依赖于波动率变化",
                    BullishWeight=0.3, BearishWeight=0.3, NeutralWeight=0.4,
                    VolUpWeight=0.0, VolDownWeight=0.6, ThetaPosWeight=0.0, ThetaNegWeight=0.7,
                    GammaPosWeight=0.4, GammaNegWeight=0.4,
                    Complexity=4, MinConfidence=3, Suitability="大幅波动预期，波动率下降有利"
                },
                
                // ===== 对角价差策略 =====
                new() {
                    Id=15, Name="看涨期权对角价差", Category="对角价差",
                    Construction="卖出近期到期较高行权价看涨 + 买入远期到期较低行权价看涨",
                    Scenario="预期标的温和上涨，适合长期看涨头寸",
                    RiskDescription="成本低于直接买入看涨期权，时间衰减有利。标的温和上涨收益最佳，大涨收益受限。可滚动近月降低持仓成本。",
                    MaxProfit="上行空间取决于行权价差", MaxLoss="净权利金支出", BreakEven="依赖于行权价和到期日",
                    BullishWeight=0.7, BearishWeight=0.0, NeutralWeight=0.3,
                    VolUpWeight=0.3, VolDownWeight=0.3, ThetaPosWeight=0.5, ThetaNegWeight=0.2,
                    GammaPosWeight=0.3, GammaNegWeight=0.3,
                    Complexity=4, MinConfidence=2, Suitability="温和看涨长线，时间衰减有利"
                },
                new() {
                    Id=16, Name="看跌期权对角价差", Category="对角价差",
                    Construction="卖出近期到期较低行权价看跌 + 买入远期到期较高行权价看跌",
                    Scenario="预期标的温和下跌，适合长期看跌头寸",
                    RiskDescription="成本低于直接买入看跌期权，时间衰减有利。标的温和下跌收益最佳，大跌收益受限。可滚动近月降低持仓成本。",
                    MaxProfit="下行空间取决于行权价差", MaxLoss="净权利金支出", BreakEven="依赖于行权价和到期日",
                    BullishWeight=0.0, BearishWeight=0.7, NeutralWeight=0.3,
                    VolUpWeight=0.3, VolDownWeight=0.3, ThetaPosWeight=0.5, ThetaNegWeight=0.2,
                    GammaPosWeight=0.3, GammaNegWeight=0.3,
                    Complexity=4, MinConfidence=2, Suitability="温和看跌长线，时间衰减有利"
                },
                
                // ===== 组合策略 =====
                new() {
                    Id=17, Name="领口策略", Category="组合",
                    Construction="持有标的 + 买入看跌期权保护 + 卖出看涨期权降低成本",
                    Scenario="已持有标的，希望低成本保护下跌风险",
                    RiskDescription="保护成本低。限制上涨收益，若标的大涨将错失利润。",
                    MaxProfit="(卖出看涨行权价 - 买入标的价格) - 净权利金", MaxLoss="(买入标的价格 - 买入看跌行权价) - 净权利金", BreakEven="买入标的价格 + 净权利金",
                    BullishWeight=0.4, BearishWeight=0.1, NeutralWeight=0.5,
                    VolUpWeight=0.1, VolDownWeight=0.4, ThetaPosWeight=0.6, ThetaNegWeight=0.0,
                    GammaPosWeight=0.2, GammaNegWeight=0.2,
                    Complexity=3, MinConfidence=1, Suitability="持有对冲，适合低风险偏好投资者"
                },
                
                // ===== 跨式/宽跨式策略（Straddle/Strangle） =====
                new() {
                    Id=18, Name="买入跨式期权", Category="跨式",
                    Construction="同时买入相同行权价和到期日的看涨+看跌",
                    Scenario="预期标的将大幅波动，方向不确定",
                    RiskDescription="双向获利机会。成本高，需足够大的价格变动才能盈利，时间衰减不利。",
                    MaxProfit="无限", MaxLoss="权利金之和", BreakEven="行权价 ± 权利金之和",
                    BullishWeight=0.3, BearishWeight=0.3, NeutralWeight=0.4,
                    VolUpWeight=0.8, VolDownWeight=0.0, ThetaPosWeight=0.0, ThetaNegWeight=1.0,
                    GammaPosWeight=0.6, GammaNegWeight=0.1,
                    Complexity=2, MinConfidence=3, Suitability="强烈波动预期，高IV环境不适用"
                },
                new() {
                    Id=19, Name="买入宽跨式期权", Category="跨式",
                    Construction="同时买入虚值看涨+虚值看跌（不同行权价，相同到期日）",
                    Scenario="预期标的将大幅波动，方向不确定",
                    RiskDescription="成本低于跨式。需要更大幅度的价格变动才能盈利。",
                    MaxProfit="无限", MaxLoss="权利金之和", BreakEven="看涨行权价 + 权利金之和 或 看跌行权价 - 权利金之和",
                    BullishWeight=0.3, BearishWeight=0.3, NeutralWeight=0.4,
                    VolUpWeight=0.7, VolDownWeight=0.0, ThetaPosWeight=0.0, ThetaNegWeight=1.0,
                    GammaPosWeight=0.5, GammaNegWeight=0.1,
                    Complexity=2, MinConfidence=3, Suitability="大幅波动预期，成本低于跨式"
                },
                new() {
                    Id=20, Name="卖出跨式期权", Category="跨式",
                    Construction="同时卖出相同行权价和到期日的看涨+看跌",
                    Scenario="预期标的在窄幅区间波动",
                    RiskDescription="收取可观权利金，时间衰减有利。双向无限亏损，标的大幅波动时损失惨重。高风险策略。",
                    MaxProfit="权利金之和", MaxLoss="无限", BreakEven="行权价 ± 权利金之和",
                    BullishWeight=0.1, BearishWeight=0.1, NeutralWeight=0.8,
                    VolUpWeight=0.0, VolDownWeight=0.9, ThetaPosWeight=1.0, ThetaNegWeight=0.0,
                    GammaPosWeight=0.1, GammaNegWeight=0.7,
                    Complexity=2, MinConfidence=3, Suitability="强烈横盘预期，波动率下降时最佳"
                },
                new() {
                    Id=21, Name="卖出宽跨式期权", Category="跨式",
                    Construction="同时卖出虚值看涨+虚值看跌（不同行权价，相同到期日）",
                    Scenario="预期标的在较宽区间内波动",
                    RiskDescription="获利区间宽于跨式，时间衰减有利。双向无限亏损，触发概率低于卖出跨式。",
                    MaxProfit="权利金之和", MaxLoss="无限", BreakEven="看涨行权价 + 权利金之和 或 看跌行权价 - 权利金之和",
                    BullishWeight=0.1, BearishWeight=0.1, NeutralWeight=0.8,
                    VolUpWeight=0.0, VolDownWeight=0.8, ThetaPosWeight=1.0, ThetaNegWeight=0.0,
                    GammaPosWeight=0.1, GammaNegWeight=0.6,
                    Complexity=2, MinConfidence=2, Suitability="温和横盘预期，波动率下降有利"
                },
                
                // ===== 铁式策略（Iron Condors/Butterflies） =====
                new() {
                    Id=22, Name="铁蝶式期权", Category="铁式",
                    Construction="卖出跨式(B) + 买入更虚值看涨(C)和看跌(A)保护",
                    Scenario="预期标的在狭窄区间波动",
                    RiskDescription="收取权利金，风险有限。获利区间窄，波动率上升不利。",
                    MaxProfit="净权利金收入", MaxLoss="行权价间距 - 净权利金", BreakEven="B ± 净权利金",
                    BullishWeight=0.1, BearishWeight=0.1, NeutralWeight=0.8,
                    VolUpWeight=0.0, VolDownWeight=0.7, ThetaPosWeight=0.8, ThetaNegWeight=0.0,
                    GammaPosWeight=0.2, GammaNegWeight=0.5,
                    Complexity=4, MinConfidence=2, Suitability="极度横盘，风险有限收益有限"
                },
                new() {
                    Id=23, Name="铁鹰式期权", Category="铁式",
                    Construction="看跌牛市价差 + 看涨熊市价差（卖出中间行权价，买入更虚值保护）",
                    Scenario="预期标的在较宽区间内波动",
                    RiskDescription="收取权利金，获利区间宽，风险有限。波动率上升或大幅波动不利。",
                    MaxProfit="净权利金收入", MaxLoss="行权价间距 - 净权利金", BreakEven="内圈行权价 ± 净权利金",
                    BullishWeight=0.1, BearishWeight=0.1, NeutralWeight=0.8,
                    VolUpWeight=0.0, VolDownWeight=0.6, ThetaPosWeight=0.7, ThetaNegWeight=0.0,
                    GammaPosWeight=0.2, GammaNegWeight=0.5,
                    Complexity=4, MinConfidence=2, Suitability="中宽横盘，风险有限收益有限"
                },

                
                // ===== 反向蝶式策略 (Reverse Butterflies) =====
                new() {
                    Id=24, Name="反向看涨蝶式", Category="反向蝶式",
                    Construction="卖出1个较低行权价看涨(A) + 买入2个中间行权价看涨(B) + 卖出1个较高行权价看涨(C)",
                    Scenario="预期标的将大幅波动",
                    RiskDescription="双向获利机会。标的在B附近小幅波动时亏损，最大亏损有限。",
                    MaxProfit="行权价间距 - 净权利金", MaxLoss="净权利金（B附近时）", BreakEven="B ± 行权价间距",
                    BullishWeight=0.3, BearishWeight=0.3, NeutralWeight=0.4,
                    VolUpWeight=0.6, VolDownWeight=0.2, ThetaPosWeight=0.2, ThetaNegWeight=0.6,
                    GammaPosWeight=0.6, GammaNegWeight=0.2,
                    Complexity=4, MinConfidence=3, Suitability="大幅波动预期，波动率上升有利"
                },
                new() {
                    Id=25, Name="反向看跌蝶式", Category="反向蝶式",
                    Construction="卖出1个较高行权价看跌(C) + 买入2个中间行权价看跌(B) + 卖出1个较低行权价看跌(A)",
                    Scenario="预期标的将大幅波动",
                    RiskDescription="双向获利机会。标的在B附近小幅波动时亏损，波动率上升有利。",
                    MaxProfit="行权价间距 - 净权利金", MaxLoss="净权利金（B附近时）", BreakEven="B ± 行权价间距",
                    BullishWeight=0.3, BearishWeight=0.3, NeutralWeight=0.4,
                    VolUpWeight=0.6, VolDownWeight=0.2, ThetaPosWeight=0.2, ThetaNegWeight=0.6,
                    GammaPosWeight=0.6, GammaNegWeight=0.2,
                    Complexity=4, MinConfidence=3, Suitability="大幅波动预期，波动率上升有利"
                },
                
                // ===== 阶梯期权 (Ladders)=====
                new() {
                    Id=26, Name="看涨牛市阶梯", Category="阶梯",
                    Construction="买入1个较低行权价看涨 + 卖出2个更高行权价看涨",
                    Scenario="预期标的温和上涨但不会大涨",
                    RiskDescription="提高最大利润潜力。标的大涨时有无限亏损，实为中性策略。",
                    MaxProfit="有限（标的在卖出行权价附近时最大）", MaxLoss="无限（标的大涨时）", BreakEven="higher strike + 调整值",
                    BullishWeight=0.5, BearishWeight=0.1, NeutralWeight=0.4,
                    VolUpWeight=0.1, VolDownWeight=0.5, ThetaPosWeight=0.6, ThetaNegWeight=0.0,
                    GammaPosWeight=0.3, GammaNegWeight=0.4,
                    Complexity=4, MinConfidence=3, Suitability="温和看涨但不过度，时间衰减有利"
                },
                new() {
                    Id=27, Name="看涨熊式阶梯", Category="阶梯",
                    Construction="卖出1个较低行权价看涨 + 买入2个更高行权价看涨",
                    Scenario="预期标的下跌或大涨",
                    RiskDescription="下跌时收益封顶，大涨时收益无限。温和上涨时亏损。",
                    MaxProfit="有限（下跌时）或无限（大涨时）", MaxLoss="有限（温和上涨时）", BreakEven="依赖于行权价",
                    BullishWeight=0.3, BearishWeight=0.5, NeutralWeight=0.2,
                    VolUpWeight=0.5, VolDownWeight=0.2, ThetaPosWeight=0.2, ThetaNegWeight=0.5,
                    GammaPosWeight=0.4, GammaNegWeight=0.3,
                    Complexity=4, MinConfidence=3, Suitability="看跌或大突破，方向性策略"
                },
                new() {
                    Id=28, Name="看跌牛市阶梯", Category="阶梯",
                    Construction="卖出1个较高行权价看跌 + 买入2个更低行权价看跌",
                    Scenario="预期标的上涨或大跌",
                    RiskDescription="上涨时收益封顶，大跌时收益巨大。温和下跌时亏损。",
                    MaxProfit="有限（上涨时）或巨大（大跌时）", MaxLoss="有限（温和下跌时）", BreakEven="依赖于行权价",
                    BullishWeight=0.5, BearishWeight=0.3, NeutralWeight=0.2,
                    VolUpWeight=0.5, VolDownWeight=0.2, ThetaPosWeight=0.2, ThetaNegWeight=0.5,
                    GammaPosWeight=0.4, GammaNegWeight=0.3,
                    Complexity=4, MinConfidence=3, Suitability="看涨或大暴跌，方向性策略"
                },
                new() {
                    Id=29, Name="看跌熊式阶梯", Category="阶梯",
                    Construction="买入1个较高行权价看跌 + 卖出2个更低行权价看跌",
                    Scenario="预期标的温和下跌但不会大跌",
                    RiskDescription="提高最大利润潜力。标的大跌时有巨额亏损，实为中性策略。",
                    MaxProfit="有限（标的在卖出行权价附近时最大）", MaxLoss="巨大（标的大跌时）", BreakEven="lower strike - 调整值",
                    BullishWeight=0.1, BearishWeight=0.5, NeutralWeight=0.4,
                    VolUpWeight=0.1, VolDownWeight=0.5, ThetaPosWeight=0.6, ThetaNegWeight=0.0,
                    GammaPosWeight=0.3, GammaNegWeight=0.4,
                    Complexity=4, MinConfidence=3, Suitability="温和看跌但不过度，时间衰减有利"
                },
                
                // ===== 比率期权 (Ratio Spreads)=====
                new() {
                    Id=30, Name="看涨比率反向价差", Category="比率价差",
                    Construction="卖出1个较低行权价看涨 + 买入2个以上较高行权价看涨",
                    Scenario="预期标的将大幅上涨",
                    RiskDescription="上涨收益无限，净收入建立则下跌小赚。小幅波动亏损，时间衰减不利，需波动率上升。",
                    MaxProfit="无限（大涨时）", MaxLoss="有限（小幅波动时）", BreakEven="较高行权价 + 净权利金调整",
                    BullishWeight=0.7, BearishWeight=0.0, NeutralWeight=0.3,
                    VolUpWeight=0.6, VolDownWeight=0.0, ThetaPosWeight=0.0, ThetaNegWeight=0.7,
                    GammaPosWeight=0.5, GammaNegWeight=0.2,
                    Complexity=4, MinConfidence=3, Suitability="强烈看涨+波动率上升，杠杆策略"
                },
                new() {
                    Id=31, Name="看跌比率反向价差", Category="比率价差",
                    Construction="卖出1个较高行权价看跌 + 买入2个以上较低行权价看跌",
                    Scenario="预期标的将大幅下跌",
                    RiskDescription="下跌收益巨大，净收入建立则上涨小赚。小幅波动亏损，时间衰减不利，需波动率上升。",
                    MaxProfit="巨大（大跌时）", MaxLoss="有限（小幅波动时）", BreakEven="较低行权价 - 净权利金调整",
                    BullishWeight=0.0, BearishWeight=0.7, NeutralWeight=0.3,
                    VolUpWeight=0.6, VolDownWeight=0.0, ThetaPosWeight=0.0, ThetaNegWeight=0.7,
                    GammaPosWeight=0.5, GammaNegWeight=0.2,
                    Complexity=4, MinConfidence=3, Suitability="强烈看跌+波动率上升，杠杆策略"
                },
                
                // ===== 鹰式策略 (Batmans) =====
                new() {
                    Id=32, Name="看涨鹰式价差", Category="鹰式",
                    Construction="买入低行权价看涨(A) + 卖出中低看涨(B) + 卖出中高看涨(C) + 买入高看涨(D)",
                    Scenario="预期标的在中间区间波动",
                    RiskDescription="获利范围宽于蝶式。最大利润低于蝶式，最大亏损为净权利金。",
                    MaxProfit="行权价间距 - 净权利金", MaxLoss="净权利金支出", BreakEven="B + 净权利金 或 C + 调整值",
                    BullishWeight=0.2, BearishWeight=0.2, NeutralWeight=0.6,
                    VolUpWeight=0.0, VolDownWeight=0.5, ThetaPosWeight=0.6, ThetaNegWeight=0.2,
                    GammaPosWeight=0.2, GammaNegWeight=0.4,
                    Complexity=4, MinConfidence=2, Suitability="中宽横盘看涨偏向，风险可控"
                },
                new() {
                    Id=33, Name="反向看涨鹰式", Category="鹰式",
                    Construction="卖出外侧看涨 + 买入内侧看涨（与看涨鹰式相反）",
                    Scenario="预期标的将大幅波动突破中间区间",
                    RiskDescription="亏损范围宽，突破后利润高，最大亏损低于反向蝶式。中间区间波动时亏损。",
                    MaxProfit="有限（大幅突破时）", MaxLoss="有限（中间区间时）", BreakEven="依赖于行权价",
                    BullishWeight=0.3, BearishWeight=0.3, NeutralWeight=0.4,
                    VolUpWeight=0.6, VolDownWeight=0.0, ThetaPosWeight=0.0, ThetaNegWeight=0.6,
                    GammaPosWeight=0.5, GammaNegWeight=0.2,
                    Complexity=5, MinConfidence=3, Suitability="大幅波动突破预期，风险有限"
                },
                new() {
                    Id=34, Name="看跌鹰式价差", Category="鹰式",
                    Construction="买入高行权价看跌(D) + 卖出中高看跌(C) + 卖出中低看跌(B) + 买入低看跌(A)",
                    Scenario="预期标的在中间区间波动",
                    RiskDescription="获利范围宽于蝶式。最大利润低于蝶式，最大亏损为净权利金。",
                    MaxProfit="行权价间距 - 净权利金", MaxLoss="净权利金支出", BreakEven="C - 净权利金 或 B - 调整值",
                    BullishWeight=0.2, BearishWeight=0.2, NeutralWeight=0.6,
                    VolUpWeight=0.0, VolDownWeight=0.5, ThetaPosWeight=0.6, ThetaNegWeight=0.2,
                    GammaPosWeight=0.2, GammaNegWeight=0.4,
                    Complexity=4, MinConfidence=2, Suitability="中宽横盘看跌偏向，风险可控"
                },
                new() {
                    Id=35, Name="反向看跌鹰式", Category="鹰式",
                    Construction="卖出外侧看跌 + 买入内侧看跌（与看跌鹰式相反）",
                    Scenario="预期标的将大幅波动突破中间区间",
                    RiskDescription="亏损范围宽，突破后利润高，最大亏损低于反向蝶式。中间区间时亏损。",
                    MaxProfit="有限（大幅突破时）", MaxLoss="有限（中间区间时）", BreakEven="依赖于行权价",
                    BullishWeight=0.3, BearishWeight=0.3, NeutralWeight=0.4,
                    VolUpWeight=0.6, VolDownWeight=0.0, ThetaPosWeight=0.0, ThetaNegWeight=0.6,
                    GammaPosWeight=0.5, GammaNegWeight=0.2,
                    Complexity=5, MinConfidence=3, Suitability="大幅波动突破预期，风险有限"
                },
                
                // ===== 反向铁式策略 (Reverse Iron Condors/Butterflies) =====
                new() {
                    Id=36, Name="反向铁蝶式", Category="铁式",
                    Construction="买入跨式(B) + 卖出更虚值看涨(C)和看跌(A)",
                    Scenario="预期标的将大幅波动",
                    RiskDescription="风险有限，波动率上升有利。需净支出，标的不动时亏损，风险收益比一般。",
                    MaxProfit="有限（大幅波动时）", MaxLoss="净权利金支出", BreakEven="B ± 净权利金",
                    BullishWeight=0.3, BearishWeight=0.3, NeutralWeight=0.4,
                    VolUpWeight=0.7, VolDownWeight=0.0, ThetaPosWeight=0.0, ThetaNegWeight=0.8,
                    GammaPosWeight=0.5, GammaNegWeight=0.2,
                    Complexity=4, MinConfidence=3, Suitability="大幅波动预期，风险有限"
                },
                new() {
                    Id=37, Name="反向铁鹰式", Category="铁式",
                    Construction="买入宽跨式 + 卖出更虚值看涨和看跌保护",
                    Scenario="预期标的将大幅波动",
                    RiskDescription="亏损范围宽于反向铁蝶式，潜在利润更好，波动率上升有利。需净支出，中间区间时亏损。",
                    MaxProfit="有限（大幅波动时）", MaxLoss="有限（中间区间时）", BreakEven="依赖于行权价",
                    BullishWeight=0.3, BearishWeight=0.3, NeutralWeight=0.4,
                    VolUpWeight=0.7, VolDownWeight=0.0, ThetaPosWeight=0.0, ThetaNegWeight=0.7,
                    GammaPosWeight=0.5, GammaNegWeight=0.2,
                    Complexity=5, MinConfidence=3, Suitability="大幅波动预期，获利空间更好"
                },
                
                // ===== 双倍期权 (Doubles) =====
                new() {
                    Id=38, Name="双倍看涨跨式", Category="双倍",
                    Construction="买入1个看跌期权 + 2个看涨期权，相同行权价和到期日",
                    Scenario="预期标的将大幅波动，但更可能上涨",
                    RiskDescription="上涨时收益更高，波动率上升有利。成本高于跨式，需足够大价格变动，时间衰减不利。",
                    MaxProfit="无限（上涨时）", MaxLoss="权利金之和", BreakEven="行权价 ± 调整值",
                    BullishWeight=0.6, BearishWeight=0.2, NeutralWeight=0.2,
                    VolUpWeight=0.7, VolDownWeight=0.0, ThetaPosWeight=0.0, ThetaNegWeight=1.0,
                    GammaPosWeight=0.5, GammaNegWeight=0.1,
                    Complexity=3, MinConfidence=3, Suitability="大幅波动偏看涨，波动率上升有利"
                },
                new() {
                    Id=39, Name="双倍看跌跨式", Category="双倍",
                    Construction="买入2个看跌期权 + 1个看涨期权，相同行权价和到期日",
                    Scenario="预期标的将大幅波动，但更可能下跌",
                    RiskDescription="下跌时收益更高，波动率上升有利。成本高于跨式，需足够大价格变动，时间衰减不利。",
                    MaxProfit="巨大（下跌时）", MaxLoss="权利金之和", BreakEven="行权价 ± 调整值",
                    BullishWeight=0.2, BearishWeight=0.6, NeutralWeight=0.2,
                    VolUpWeight=0.7, VolDownWeight=0.0, ThetaPosWeight=0.0, ThetaNegWeight=1.0,
                    GammaPosWeight=0.5, GammaNegWeight=0.1,
                    Complexity=3, MinConfidence=3, Suitability="大幅波动偏看跌，波动率上升有利"
                },
                
                // ===== 合成与做多/做空策略 =====
                new() {
                    Id=40, Name="合成做多期货", Category="合成",
                    Construction="买入看涨 + 卖出相同行权价和到期日的看跌",
                    Scenario="看好标的但不想投入大量资金直接买入",
                    RiskDescription="资金效率高，损益曲线类似持有标的。下跌时亏损无限，类似持有标的的风险。",
                    MaxProfit="无限（上涨时）", MaxLoss="标的价格归零时（接近行权价损失）", BreakEven="行权价 + 净权利金",
                    BullishWeight=0.9, BearishWeight=0.0, NeutralWeight=0.1,
                    VolUpWeight=0.2, VolDownWeight=0.3, ThetaPosWeight=0.3, ThetaNegWeight=0.3,
                    GammaPosWeight=0.4, GammaNegWeight=0.3,
                    Complexity=3, MinConfidence=2, Suitability="强烈看涨，资金效率高"
                },
                new() {
                    Id=41, Name="合成做空期货", Category="合成",
                    Construction="卖出看涨 + 买入相同行权价和到期日的看跌",
                    Scenario="看空标的但做空不方便或成本高",
                    RiskDescription="操作便捷，损益曲线类似做空标的。上涨时亏损无限。",
                    MaxProfit="标的价格归零时最大", MaxLoss="无限（上涨时）", BreakEven="行权价 - 净权利金",
                    BullishWeight=0.0, BearishWeight=0.9, NeutralWeight=0.1,
                    VolUpWeight=0.2, VolDownWeight=0.3, ThetaPosWeight=0.3, ThetaNegWeight=0.3,
                    GammaPosWeight=0.4, GammaNegWeight=0.3,
                    Complexity=3, MinConfidence=2, Suitability="强烈看跌，无做空限制"
                },
                new() {
                    Id=42, Name="做多组合", Category="合成",
                    Construction="买入较高行权价看涨 + 卖出较低行权价看跌",
                    Scenario="看好标的，类似合成做多但行权价不同",
                    RiskDescription="到期时在两行权价之间无损益，突破后才盈亏。远到期时类似合成期货，下跌风险大。",
                    MaxProfit="无限（大涨时）", MaxLoss="巨大（大跌时）", BreakEven="依赖于两个行权价",
                    BullishWeight=0.8, BearishWeight=0.0, NeutralWeight=0.2,
                    VolUpWeight=0.3, VolDownWeight=0.2, ThetaPosWeight=0.2, ThetaNegWeight=0.4,
                    GammaPosWeight=0.3, GammaNegWeight=0.3,
                    Complexity=3, MinConfidence=2, Suitability="看涨，有缓冲区间"
                },
                new() {
                    Id=43, Name="做空组合", Category="合成",
                    Construction="卖出较高行权价看涨 + 买入较低行权价看跌",
                    Scenario="看空标的，类似合成做空但行权价不同",
                    RiskDescription="到期时在两行权价之间无损益，突破后才盈亏。远到期时类似做空合成，上涨风险大。",
                    MaxProfit="巨大（大跌时）", MaxLoss="无限（大涨时）", BreakEven="依赖于两个行权价",
                    BullishWeight=0.0, BearishWeight=0.8, NeutralWeight=0.2,
                    VolUpWeight=0.3, VolDownWeight=0.2, ThetaPosWeight=0.2, ThetaNegWeight=0.4,
                    GammaPosWeight=0.3, GammaNegWeight=0.3,
                    Complexity=3, MinConfidence=2, Suitability="看空，有缓冲区间"
                },
                
                // ===== 比率期权（Ratio Spreads） - 前偏变体 =====
                new() {
                    Id=44, Name="看涨比率价差（前偏）", Category="比率价差",
                    Construction="买入1个较低行权价看涨 + 卖出2个以上较高行权价看涨",
                    Scenario="预期标的温和上涨但不会大涨",
                    RiskDescription="时间衰减有利，可获得权利金收入。标的大涨时有无限亏损，波动率上升不利。中性到轻微看涨策略。",
                    MaxProfit="有限（标的在卖出行权价附近时最大）", MaxLoss="无限（标的大涨时）", BreakEven="较高行权价 + 调整值",
                    BullishWeight=0.4, BearishWeight=0.1, NeutralWeight=0.5,
                    VolUpWeight=0.0, VolDownWeight=0.6, ThetaPosWeight=0.8, ThetaNegWeight=0.0,
                    GammaPosWeight=0.2, GammaNegWeight=0.5,
                    Complexity=4, MinConfidence=2, Suitability="温和看涨/中性，时间衰减获利"
                },
                new() {
                    Id=45, Name="看跌比率价差（前偏）", Category="比率价差",
                    Construction="买入1个较高行权价看跌 + 卖出2个以上较低行权价看跌",
                    Scenario="预期标的温和下跌但不会大跌",
                    RiskDescription="时间衰减有利，可获得权利金收入。标的大跌时有巨额亏损，波动率上升不利。中性到轻微看跌策略。",
                    MaxProfit="有限（标的在卖出行权价附近时最大）", MaxLoss="巨大（标的大跌时）", BreakEven="较低行权价 - 调整值",
                    BullishWeight=0.1, BearishWeight=0.4, NeutralWeight=0.5,
                    VolUpWeight=0.0, VolDownWeight=0.6, ThetaPosWeight=0.8, ThetaNegWeight=0.0,
                    GammaPosWeight=0.2, GammaNegWeight=0.5,
                    Complexity=4, MinConfidence=2, Suitability="温和看跌/中性，时间衰减获利"
                },
            };
        }
    }
}
