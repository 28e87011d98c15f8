/*
 * Builds a calendar of upcoming macro-economic and commodity data releases from a fixed rule
 * table, and renders it as short Chinese summary lines that can be filtered to one product tag.
 * Each public call rebuilds the events from DateTime.Today for the requested number of days, and
 * nothing is cached between calls. GenerateBuiltInEvents walks each calendar month the window
 * touches and places FOMC decisions from a one-year meeting table. It turns every other rule's
 * textual day rule into concrete dates through ResolveDayRule, using DbMacroCalendarService checks
 * for multi-day rules and month lists. Product filtering keeps general events plus events tagged
 * with the product, and FormatSummary shows the three earliest events with a count of
 * high-importance ones.
 */
using System.Text.RegularExpressions;
using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// Implements IMacroCalendarService with async signatures, but every method computes synchronously
/// and returns an already completed task.
/// </summary>
public class MacroCalendarService : IMacroCalendarService
{
    /// <summary>
    /// One row of the rule table; DayRule decides where the event lands, and the other fields are
    /// copied onto each generated event.
    /// </summary>
    private class MacroEventRule
    {
        /// <summary>
        /// Copied to events; the FOMC row is also recognised by this exact text and skipped during
        /// generic rule handling.
        /// </summary>
        public string Title { get; set; } = "";
        /// <summary>
        /// ResolveDayRule tests this text with substring and regex checks in a fixed order, and the
        /// first pattern that matches decides. For example, '月末(3/6/9/12月)' is treated as month end
        /// before any of its digits are read.
        /// </summary>
        public string DayRule { get; set; } = ""; // 如 "每周三", "9-10日", "月末", "每月1/5/10/15/20/25日"
        public string Description { get; set; } = "";
        /// <summary>
        /// Compared against the exact strings 高 and 中 when counting high-impact events and when
        /// choosing the summary icon; any other value gets the green icon.
        /// </summary>
        public string Importance { get; set; } = "中";
        /// <summary>
        /// Null or empty marks a general event that every product receives. The requested product
        /// id is lowercased before matching against the default case-sensitive set, so entries here
        /// need to be lowercase to match.
        /// </summary>
        public HashSet<string>? RelevantProducts { get; set; } // 品种tag
        /// <summary>
        /// Appended to a summary line only when non-empty, and the same holds for DataSource.
        /// </summary>
        public string ImpactHint { get; set; } = ""; // 利多/利空提示
        public string DataSource { get; set; } = ""; // 数据获取来源
    }

    // ====== 内置宏观事件规则表 ======
    private static readonly List<MacroEventRule> BuiltInEvents = new()
    {
        // --- 美联储 FOMC (全品种) ---
        new() { Title = "美联储利率决议 (FOMC)", DayRule = "FOMC", Description = "美联储公布利率决议及经济预期，影响所有品种", Importance = "高", ImpactHint = "若降息/偏鸽→利多贵金属/有色；若加息/偏鹰→利空", DataSource = "美联储官网 federalreserve.gov 或 金十数据 jin10.com 中文解读" },

        // --- 中国宏观 ---
        new() { Title = "中国 PMI (制造业)", DayRule = "月末最后一天", Description = "国家统计局发布月度PMI，反映制造业景气度", Importance = "高", ImpactHint = "若>50且高于前值→利多黑色系/有色/能化；若<50→利空", DataSource = "国家统计局 stats.gov.cn → 数据查询 → PMI" },
        new() { Title = "中国 CPI", DayRule = "9-10日", Description = "国家统计局发布月度CPI通胀数据", Importance = "高", ImpactHint = "若CPI回升→利多商品整体；若通缩加剧→利空", DataSource = "国家统计局 stats.gov.cn → 数据查询 → CPI" },
        new() { Title = "中国 PPI", DayRule = "9-10日", Description = "国家统计局发布月度PPI通胀数据", Importance = "高", ImpactHint = "若PPI回升→利多工业品；若通缩加剧→利空", DataSource = "国家统计局 stats.gov.cn → 数据查询 → PPI" },
        new() { Title = "中国进出口数据", DayRule = "7-8日", Description = "海关总署发布月度贸易数据", Importance = "中", ImpactHint = "若出口超预期→利多有色/化工等出口导向品种", DataSource = "海关总署 customs.gov.cn → 统计数据" },
        new() { Title = "中国 GDP", DayRule = "15-18日(1/4/7/10月)", Description = "季度GDP数据发布", Importance = "高", ImpactHint = "若GDP超预期→全面利多；若低于预期→利空", DataSource = "国家统计局 stats.gov.cn → GDP数据" },

        // --- 美国宏观 ---
        new() { Title = "美国 PCE (个人消费支出)", DayRule = "月末", Description = "美联储偏好的通胀指标", Importance = "高", ImpactHint = "若PCE超预期上升→加息预期升温，利空贵金属/有色", DataSource = "美国经济分析局(BEA) bea.gov" },
        new() { Title = "美国 CPI", DayRule = "13日前后", Description = "美国劳工部发布CPI通胀数据", Importance = "高", ImpactHint = "若CPI超预期→加息预期升温，利空黄金/铜；若低于预期→利多", DataSource = "美国劳工统计局(BLS) bls.gov/cpi" },
        new() { Title = "美国 非农就业", DayRule = "第一个周五", Description = "美国非农就业数据，影响美联储政策预期", Importance = "高", ImpactHint = "若非农超预期→加息预期升温→利空贵金属；若低于预期→利多", DataSource = "美国劳工统计局(BLS) bls.gov/jobs" },
        new() { Title = "财新中国 PMI", DayRule = "1-2日", Description = "财新发布制造业/服务业PMI", Importance = "中", ImpactHint = "若>50且高于前值→利多出口导向品种；反之利空", DataSource = "财新网 caixin.com → PMI专栏" },

        // --- 农产品 ---
        new() { Title = "USDA 月度供需报告 (WASDE)", DayRule = "9-12日", Description = "影响豆粕/豆油/玉米/棉花/小麦等农产品", Importance = "高", RelevantProducts = new(){"m","y","a","b","c","cf","sr","rm","oi"}, ImpactHint = "若美豆单产/库存下调→利多豆粕/豆油；上调→利空", DataSource = "USDA官网 usda.gov 或 中国粮油商务网 / 天下粮仓 中文解读" },
        new() { Title = "USDA 出口销售周报", DayRule = "每周四", Description = "美国农产品出口销售数据", Importance = "中", RelevantProducts = new(){"m","y","a","b","c","cf"}, ImpactHint = "若出口销售大增→利多相关品种；下降→利空", DataSource = "USDA FAS apps.fas.usda.gov/esrquery" },
        new() { Title = "USDA 季度库存报告", DayRule = "月末(3/6/9/12月)", Description = "美国农产品季度库存数据", Importance = "高", RelevantProducts = new(){"m","y","a","b","c","cf"}, ImpactHint = "若库存低于预期→利多；库存高于预期→利空", DataSource = "USDA NASS nass.usda.gov → Grain Stocks" },
        new() { Title = "NOPA 月度压榨报告", DayRule = "15-16日", Description = "美国大豆压榨量数据，影响豆粕/豆油", Importance = "高", RelevantProducts = new(){"m","y","a","b"}, ImpactHint = "若压榨量高于预期→利多豆粕/豆油（需求旺盛）", DataSource = "NOPA官网 nopa.org → 统计数据" },
        new() { Title = "中国大豆到港数据", DayRule = "月末", Description = "中国海关大豆进口到港量", Importance = "中", RelevantProducts = new(){"m","y","a","b"}, ImpactHint = "若到港量超预期→利空豆粕（供应增加）；低于预期→利多", DataSource = "海关总署 customs.gov.cn / Mysteel农产品" },
        new() { Title = "MPOB 月度供需报告", DayRule = "10-12日", Description = "马来西亚棕榈油产量/库存/出口数据", Importance = "高", RelevantProducts = new(){"p"}, ImpactHint = "若库存/产量下降→利多棕榈油；库存上升→利空", DataSource = "马来西亚棕榈油局(MPOB) mpob.gov.my" },
        new() { Title = "ITS/Amspec 船运数据", DayRule = "每月1/5/10/15/20/25日", Description = "马来西亚/印尼棕榈油出口装运数据", Importance = "中", RelevantProducts = new(){"p"}, ImpactHint = "若出口环比增长→利多棕榈油；出口下降→利空", DataSource = "ITS/Amspec → 文华财经/Wind查看" },
        new() { Title = "巴西 Unica 双周报", DayRule = "1-2日/16-17日", Description = "巴西中南部甘蔗压榨及糖产量数据", Importance = "高", RelevantProducts = new(){"sr"}, ImpactHint = "若糖产量/制糖比下降→利多白糖；产量超预期→利空", DataSource = "沐甜科技 msweet.com.cn → 巴西糖产销量数据" },
        new() { Title = "中国白糖产销数据", DayRule = "5-6日", Description = "中国月度食糖产销进度数据", Importance = "中", RelevantProducts = new(){"sr"}, ImpactHint = "若销量>产量(去库)→利多白糖；反之利空", DataSource = "沐甜科技 msweet.com.cn → 国内糖产销数据" },
        new() { Title = "ISO 全球糖市供需报告", DayRule = "20日前后", Description = "国际糖业组织全球糖市供需预估（部分内容需付费）", Importance = "中", RelevantProducts = new(){"sr"}, ImpactHint = "若全球糖市缺口扩大→利多白糖；过剩扩大→利空", DataSource = "沐甜科技 msweet.com.cn (原广西糖网) → 国际糖市报告" },
        new() { Title = "USDA 棉花出口周报", DayRule = "每周四", Description = "美国棉花出口销售及装运数据", Importance = "中", RelevantProducts = new(){"cf"}, ImpactHint = "若出口销售增长→利多棉花；下降→利空", DataSource = "USDA FAS apps.fas.usda.gov/esrquery" },

        // --- 能源化工 ---
        new() { Title = "OPEC+ 月度会议", DayRule = "月初第一个周一", Description = "OPEC+产量政策会议，影响原油及能化品种", Importance = "高", RelevantProducts = new(){"sc","lu","fu","bu"}, ImpactHint = "若OPEC+减产/延长减产→利多原油；增产→利空", DataSource = "OPEC官网 opec.org → Meetings" },
        new() { Title = "EIA 原油库存周报", DayRule = "每周三", Description = "美国商业原油/汽油/馏分油库存变化", Importance = "高", RelevantProducts = new(){"sc","lu","fu","bu"}, ImpactHint = "若库存超预期下降→利多原油；库存上升→利空", DataSource = "EIA官网 eia.gov 或 金十数据 jin10.com / 文华财经 中文摘要" },
        new() { Title = "API 原油库存周报", DayRule = "每周三凌晨", Description = "美国石油协会原油库存先行数据", Importance = "中", RelevantProducts = new(){"sc","lu","fu","bu"}, ImpactHint = "若库存下降→利多原油（先行指标，验证EIA预期）", DataSource = "API → 文华财经/Wind/金十数据查看" },
        new() { Title = "IEA 月度原油市场报告", DayRule = "15-16日", Description = "国际能源署全球原油供需展望", Importance = "高", RelevantProducts = new(){"sc","lu","fu"}, ImpactHint = "若IEA上调需求预测/下调供应→利多原油；反之利空", DataSource = "IEA官网 iea.org → Oil Market Report" },
        new() { Title = "PTA 产业链库存", DayRule = "每周五", Description = "PTA工厂库存及加工差数据", Importance = "中", RelevantProducts = new(){"ta","pf","px"}, ImpactHint = "若库存下降→利多PTA；累库→利空", DataSource = "CCF化纤信息网 ccfei.com / 隆众资讯 oileader.com" },
        new() { Title = "PTA 开工率", DayRule = "每周五", Description = "PTA装置开工率数据", Importance = "中", RelevantProducts = new(){"ta","pf","px"}, ImpactHint = "若低开工→利多PTA（供应减少）；高开工→利空", DataSource = "CCF化纤信息网 ccfei.com / 隆众资讯 oileader.com" },
        new() { Title = "甲醇港口库存", DayRule = "每周四", Description = "甲醇港口库存数据", Importance = "中", RelevantProducts = new(){"ma"}, ImpactHint = "若港口库存下降→利多甲醇；累库→利空", DataSource = "隆众资讯 oileader.com / 金联创 jydata.com" },
        new() { Title = "甲醇开工率", DayRule = "每周四", Description = "甲醇装置开工率数据", Importance = "中", RelevantProducts = new(){"ma"}, ImpactHint = "若低开工→利多甲醇（供应减少）；高开工→利空", DataSource = "隆众资讯 oileader.com / 金联创 jydata.com" },
        new() { Title = "纯碱企业库存", DayRule = "每周四", Description = "纯碱企业库存及开工率数据", Importance = "中", RelevantProducts = new(){"sa"}, ImpactHint = "若库存下降→利多纯碱；累库→利空", DataSource = "隆众资讯 / 卓创资讯 sci99.com" },
        new() { Title = "玻璃深加工数据", DayRule = "每周五", Description = "浮法玻璃日度产销数据", Importance = "中", RelevantProducts = new(){"fg"}, ImpactHint = "若产销率>100%→利多玻璃；产销率下降→利空", DataSource = "隆众资讯 / 卓创资讯 sci99.com" },
        new() { Title = "玻璃库存数据", DayRule = "每周五", Description = "浮法玻璃库存数据", Importance = "中", RelevantProducts = new(){"fg"}, ImpactHint = "若库存下降→利多玻璃；累库→利空", DataSource = "隆众资讯 / 卓创资讯 sci99.com" },
        new() { Title = "乙二醇 (EG) 港口库存", DayRule = "每周一", Description = "乙二醇华东港口库存数据", Importance = "中", RelevantProducts = new(){"eg"}, ImpactHint = "若港口库存下降→利多EG；累库→利空", DataSource = "隆众资讯 / 华瑞信息 ccfei.com" },

        // --- 黑色系 ---
        new() { Title = "中国粗钢产量数据", DayRule = "15-16日", Description = "国家统计局月度粗钢/生铁/钢材产量", Importance = "高", RelevantProducts = new(){"rb","hc","i","ss","wr","fg"}, ImpactHint = "若粗钢产量下降(减产)→利多螺纹/热卷/玻璃；产量增长→利空", DataSource = "国家统计局 stats.gov.cn / 中钢协" },
        new() { Title = "中国房地产开发数据", DayRule = "15-16日", Description = "房地产开发投资/新开工/销售面积", Importance = "高", RelevantProducts = new(){"rb","hc","i","fg"}, ImpactHint = "若新开工/销售面积好转→利多黑色系/玻璃；持续下滑→利空", DataSource = "国家统计局 stats.gov.cn → 房地产开发投资" },
        new() { Title = "中国基建投资数据", DayRule = "15-16日", Description = "基础设施投资（不含电力）累计同比", Importance = "高", RelevantProducts = new(){"rb","hc","i","fg"}, ImpactHint = "若基建投资增速加快→利多螺纹/热卷/铁矿/玻璃；放缓→利空", DataSource = "国家统计局 stats.gov.cn → 固定资产投资" },
        new() { Title = "Mysteel 钢材周度数据", DayRule = "每周四", Description = "螺纹钢/热卷产量、社库、厂库、表需", Importance = "高", RelevantProducts = new(){"rb","hc"}, ImpactHint = "若社库去库+表需回升→利多螺纹/热卷；累库+表需下降→利空", DataSource = "Mysteel 我的钢铁网 mysteel.com → 库存数据" },
        new() { Title = "铁矿石港口库存", DayRule = "每周五", Description = "Mysteel 45港铁矿石库存及疏港量", Importance = "中", RelevantProducts = new(){"i"}, ImpactHint = "若港口库存下降+疏港量提升→利多铁矿；累库→利空", DataSource = "Mysteel 我的钢铁网 mysteel.com → 铁矿石库存" },
        new() { Title = "焦化厂开工率", DayRule = "每周五", Description = "独立焦化厂开工率数据", Importance = "中", RelevantProducts = new(){"j","jm"}, ImpactHint = "若开工率下降→利多焦炭/焦煤（供应减少）", DataSource = "Mysteel 我的钢铁网 mysteel.com → 煤焦数据" },
        new() { Title = "焦化厂库存", DayRule = "每周五", Description = "焦炭库存数据", Importance = "中", RelevantProducts = new(){"j","jm"}, ImpactHint = "若库存去化→利多焦炭/焦煤；累库→利空", DataSource = "Mysteel 我的钢铁网 mysteel.com → 煤焦数据" },

        // --- 有色 ---
        new() { Title = "LME 有色金属库存周报", DayRule = "每周五", Description = "伦敦金属交易所铜/铝/锌/铅/镍/锡库存", Importance = "高", RelevantProducts = new(){"cu","al","zn","pb","ni","sn"}, ImpactHint = "若LME库存下降→利多有色金属；库存上升→利空", DataSource = "LME官网 lme.com → Market Data → Stocks" },
        new() { Title = "中国铜精矿 TC/RC", DayRule = "每周五", Description = "中国进口铜精矿加工费，反映铜矿供需", Importance = "中", RelevantProducts = new(){"cu","bc"}, ImpactHint = "若TC/RC下降(矿端偏紧)→利多铜价；TC上升→利空", DataSource = "Mysteel / 安泰科 antaike.com" },
        new() { Title = "中国电解铝社会库存", DayRule = "每周一/四", Description = "中国电解铝社会库存变化", Importance = "中", RelevantProducts = new(){"al","ao"}, ImpactHint = "若社会库存去化→利多铝/氧化铝；累库→利空", DataSource = "SMM上海有色网 smm.cn → 铝库存" },
        new() { Title = "COMEX 黄金持仓报告 (COT)", DayRule = "每周五", Description = "CFTC黄金持仓报告，看投机净多/净空变化", Importance = "中", RelevantProducts = new(){"au"}, ImpactHint = "若投机净多增加→看多黄金；净多减少→看空", DataSource = "CFTC cftc.gov/dea/futures/deacmxsf.htm" },
        new() { Title = "COMEX 白银持仓报告 (COT)", DayRule = "每周五", Description = "CFTC白银持仓报告，看投机净多/净空变化", Importance = "中", RelevantProducts = new(){"ag"}, ImpactHint = "若投机净多增加→看多白银；净多减少→看空", DataSource = "CFTC cftc.gov/dea/futures/deacmxsf.htm" },

        // --- 养殖 ---
        new() { Title = "中国生猪存栏", DayRule = "15-16日", Description = "农业农村部月度生猪存栏数据", Importance = "高", RelevantProducts = new(){"lh"}, ImpactHint = "若存栏下降→未来供给减少，利多生猪；存栏上升→利空", DataSource = "农业农村部 moa.gov.cn → 畜牧业 → 生猪存栏" },
        new() { Title = "中国能繁母猪存栏", DayRule = "15-16日", Description = "农业农村部月度能繁母猪存栏数据", Importance = "高", RelevantProducts = new(){"lh"}, ImpactHint = "若能繁母猪存栏下降→未来供给减少，利多生猪；存栏上升→利空", DataSource = "农业农村部 moa.gov.cn → 畜牧业 → 生猪存栏" },
        new() { Title = "中国生猪出栏", DayRule = "月末", Description = "仔猪/生猪出栏数据", Importance = "中", RelevantProducts = new(){"lh"}, ImpactHint = "若出栏量下降→利多生猪；出栏增加→利空", DataSource = "农业农村部 / 猪易网 zhue.com.cn" },
        new() { Title = "中国生猪价格", DayRule = "月末", Description = "猪肉价格周度数据", Importance = "中", RelevantProducts = new(){"lh"}, ImpactHint = "若猪价回升→利多生猪；猪价下跌→利空", DataSource = "农业农村部 / 猪易网 zhue.com.cn" },

        // --- 新能源 ---
        new() { Title = "中国新能源汽车产销数据", DayRule = "10-12日", Description = "中汽协发布新能源汽车月度产销数据，影响碳酸锂", Importance = "高", RelevantProducts = new(){"lc","si"}, ImpactHint = "若新能源车产销超预期→利多碳酸锂（电池需求）；低于预期→利空", DataSource = "中汽协 caam.org.cn / 乘联会 cpea.org.cn" },
        new() { Title = "碳酸锂库存数据", DayRule = "月末", Description = "碳酸锂社会库存及开工率", Importance = "中", RelevantProducts = new(){"lc"}, ImpactHint = "若库存下降+低开工→利多碳酸锂；累库→利空", DataSource = "SMM上海有色网 smm.cn / 百川盈孚 baiinfo.com" },
        new() { Title = "工业硅库存数据", DayRule = "月末", Description = "工业硅社会库存及开工率", Importance = "中", RelevantProducts = new(){"si"}, ImpactHint = "若库存下降+低开工→利多工业硅；累库→利空", DataSource = "SMM上海有色网 smm.cn / 百川盈孚 baiinfo.com" },
    };

    /// <summary>
    /// Includes every rule and FOMC decision in the window, regardless of product tags.
    /// </summary>
    public Task<string> GetSummaryAsync(int daysAhead = 7)
    {
        var events = GenerateBuiltInEvents(daysAhead);
        return Task.FromResult(FormatSummary(events, daysAhead));
    }

    public Task<string> GetProductSummaryAsync(string productId, int daysAhead = 7)
    {
        // Same filtering as GetEventsByProductAsync. The product id also becomes a bracketed
        // label, even when it is empty, because only null suppresses the label.
        var events = GetEventsByProductInternal(productId, daysAhead);
        return Task.FromResult(FormatSummary(events, daysAhead, productId));
    }

    public Task<List<MacroCalendarEvent>> GetEventsByProductAsync(string productId, int daysAhead = 7)
    {
        return Task.FromResult(GetEventsByProductInternal(productId, daysAhead));
    }

    /// <summary>
    /// Filtering runs after full generation, since generation does not depend on the product.
    /// Example: 'M' becomes 'm' and keeps the WASDE and NOPA rows plus every untagged row such as
    /// CPI or FOMC, but drops the palm oil rows tagged 'p'.
    /// </summary>
    private List<MacroCalendarEvent> GetEventsByProductInternal(string productId, int daysAhead)
    {
        var events = GenerateBuiltInEvents(daysAhead);
        // A null id becomes empty and, like an empty id, returns the unfiltered list.
        var tag = productId?.ToLowerInvariant() ?? "";

        if (string.IsNullOrEmpty(tag))
            return events;

        // 返回与品种相关的事件：通用事件(无RelevantProducts) + 品种专属事件
        return events.Where(e =>
            e.RelevantTags == null || e.RelevantTags.Count == 0 ||
            e.RelevantTags.Contains(tag)
        ).ToList();
    }

    /// <summary>
    /// 根据内置规则表生成指定天数内的宏观事件
    /// </summary>
    private List<MacroCalendarEvent> GenerateBuiltInEvents(int daysAhead)
    {
        var results = new List<MacroCalendarEvent>();
        // The window is counted in whole days: from midnight today to midnight of today plus
        // daysAhead, both ends inclusive. A negative daysAhead puts end before today, so no month
        // is collected and the result is empty.
        var today = DateTime.Today;
        var end = today.AddDays(daysAhead);

        // 时间范围覆盖的所有月份
        var months = new HashSet<(int Year, int Month)>();
        // Steps one day at a time to collect every year-month the window touches; for example, 28
        // January plus 7 days gives January and February, and the set drops duplicates.
        for (var d = today; d <= end; d = d.AddDays(1))
            months.Add((d.Year, d.Month));

        // Months are processed independently, and each one can contribute FOMC events and rule
        // events.
        foreach (var (year, month) in months)
        {
            var monthStart = new DateTime(year, month, 1);
            // The month bounds keep each rule's dates inside the month being processed, so a
            // window that spans two months evaluates each month on its own.
            var monthEnd = new DateTime(year, month, DateTime.DaysInMonth(year, month));

            // FOMC 特殊处理：按会议日期表生成，决议于会议次日凌晨公布
            // The table holds one year's dates, so other years list no FOMC decision.
            foreach (var (meetingMonth, meetingDay) in FedMeetings)
            {
                // The table holds only month and day pairs, so a pair is used only when the
                // processed year equals FedMeetingsYear.
                if (meetingMonth != month || year != FedMeetingsYear)
                    continue;

                // The decision is placed on the day after the listed meeting day, at 02:00.
                // Because end is midnight, a decision that falls on the window's last day lies
                // after end: with daysAhead 0 on the decision day, 02:00 today is later than end
                // and the event is not added.
                var fomcTime = new DateTime(year, meetingMonth, meetingDay).AddDays(1) + new TimeSpan(2, 0, 0);
                // Null tags make this decision appear in every product's filtered list.
                if (fomcTime >= today && fomcTime <= end)
                    results.Add(CreateEvent("美联储利率决议 (FOMC)", fomcTime, "高", "美联储公布利率决议及经济预期", null, "若降息/偏鸽→利多贵金属/有色；若加息/偏鹰→利空", "美联储官网 federalreserve.gov 或 金十数据 jin10.com 中文解读"));
            }

            // Each remaining rule takes one of two paths: rules that occur on several days a month
            // are tested day by day, and the rest are resolved once from day 1.
            foreach (var rule in BuiltInEvents)
            {
                // Matched by exact title because FOMC dates come from FedMeetings above; if this
                // title changed, the table row would also pass through the generic rule handling
                // below.
                if (rule.Title == "美联储利率决议 (FOMC)")
                    continue;

                // Weekly rules and day lists such as "每月1/5/10/15/20/25日" fall on several days a
                // month: each day of the window in this month that the rule resolves to is added.
                if (DbMacroCalendarService.FallsOnSeveralDays(rule.DayRule))
                {
                    // Tests each day from the later of today and the month start up to the earlier
                    // of end and the month end. A day is added when resolving the rule from that
                    // day returns that same day; for weekly and day-list rules, that holds only
                    // when the day is one of the listed weekdays or days. A null month-list result
                    // counts as allowed. Example: '每周四' over a Monday-to-Monday window adds only
                    // the Thursday.
                    for (var day = today > monthStart ? today : monthStart; day <= end && day <= monthEnd; day = day.AddDays(1))
                        if (ResolveDayRule(rule.DayRule, day, year, month) == day && DbMacroCalendarService.IsInMonthList(rule.DayRule, month) != false)
                            results.Add(CreateEvent(rule.Title, day, rule.Importance, rule.Description, rule.RelevantProducts, rule.ImpactHint, rule.DataSource));
                    // Skips the single-date placement below so these rules are not added a second
                    // time.
                    continue;
                }

                // Other rules resolve relative to day 1 of the month.
                var eventDate = ResolveDayRule(rule.DayRule, monthStart, year, month);
                // 对于每周规则，顺延到今天及以后的第一个匹配日
                if (rule.DayRule.Contains("每周"))
                {
                    // Steps in whole weeks so the weekday is kept, and stops at the first date not
                    // before today or once past the month end. A date beyond the month is then
                    // rejected by the bounds check below.
                    while (eventDate < today && eventDate <= monthEnd)
                        eventDate = eventDate.AddDays(7);
                }

                // A month list such as "(1/4/7/10月)" limits the rule to the listed months.
                if (DbMacroCalendarService.IsInMonthList(rule.DayRule, month) == false)
                    continue;

                // The date must fall in the requested window and inside the month being processed.
                // Each of these rules can therefore add at most one event per month, and a window
                // that spans two months can add one event from each month.
                if (eventDate >= today && eventDate <= end && eventDate >= monthStart && eventDate <= monthEnd)
                    results.Add(CreateEvent(rule.Title, eventDate, rule.Importance, rule.Description, rule.RelevantProducts, rule.ImpactHint, rule.DataSource));
            }
        }

        // Results are not sorted by date; FormatSummary sorts them, while GetEventsByProductAsync
        // returns them in build order.
        return results;
    }

    /// <summary>
    /// FOMC 会议日期（月, 日）of 2025, each the Tuesday a meeting opens; other years meet on other days.
    /// </summary>
    private const int FedMeetingsYear = 2025;
    /// <summary>
    /// Entries are matched by month, so a month listed twice would produce two decisions; the
    /// decision time is derived from each pair in GenerateBuiltInEvents.
    /// </summary>
    private static readonly (int Month, int Day)[] FedMeetings =
    {
        (1, 28), (3, 18), (5, 6), (6, 17), (7, 29), (9, 16), (11, 4), (12, 16),
    };

    /// <summary>
    /// Maps rule fields onto a MacroCalendarEvent. The date keeps its time of day, which is
    /// midnight for rule dates and 02:00 for FOMC decisions, and the summary prints only month and
    /// day.
    /// </summary>
    private static MacroCalendarEvent CreateEvent(string title, DateTime date, string importance, string description, HashSet<string>? relevantTags, string impactHint = "", string dataSource = "")
    {
        return new MacroCalendarEvent
        {
            Title = title,
            EventTime = date,
            Importance = importance,
            Description = description,
            RelevantTags = relevantTags,
            ImpactHint = impactHint,
            DataSource = dataSource
        };
    }

    private string FormatSummary(List<MacroCalendarEvent> events, int daysAhead, string? productId = null)
    {
        // An empty list returns a fixed message straight away, with no product prefix and without
        // using daysAhead.
        if (events.Count == 0)
            return $"未来一周暂无重要宏观事件";

        // The high-impact count covers every event in the list, not only the three that are shown.
        var highEvents = events.Where(e => e.Importance == "高").ToList();
        // Any non-null product id, including an empty one, puts a bracketed display label from
        // ProductChineseName in front of everything, including the warning.
        var prefix = productId != null ? $"[{ProductChineseName.GetDisplayLabel(productId)}] " : "";

        // Only the three earliest events are shown; OrderBy is stable, so events with the same
        // EventTime keep their list order.
        var parts = events.OrderBy(e => e.EventTime).Take(3).Select(e =>
        {
            // 高 maps to the red icon, 中 to yellow, and any other value to green.
            var icon = e.Importance == "高" ? "🔴" : e.Importance == "中" ? "🟡" : "🟢";
            var hint = !string.IsNullOrEmpty(e.ImpactHint) ? " " + e.ImpactHint : "";
            var src = !string.IsNullOrEmpty(e.DataSource) ? " [" + e.DataSource + "]" : "";
            // Example: a high event on 12 March renders as the red icon, the title and '(03-12)',
            // followed by the hint and the bracketed source when they are present.
            return $"{icon} {e.Title} ({e.EventTime:MM-dd}){hint}{src}";
        });

        var summary = string.Join(" || ", parts);
        // Example: five events with two rated high and daysAhead 7 give the warning
        // '未来7天内有2项高影响事件！' followed by the three earliest entries joined by ' || '.
        if (highEvents.Count > 0)
            summary = $"⚠️ 未来{daysAhead}天内有{highEvents.Count}项高影响事件！ {summary}";

        // The final order is product label, then warning, then entries.
        return prefix + summary;
    }

    /// <summary>
    /// 将规则表中的日历描述解析为具体日期
    /// </summary>
    private static DateTime ResolveDayRule(string rule, DateTime fromDate, int year, int month)
    {
        // 月末最后一天
        if (rule.Contains("月末")) return new DateTime(fromDate.Year, fromDate.Month, DateTime.DaysInMonth(fromDate.Year, fromDate.Month));

        // 月初第一个周五 (非农就业)
        if (rule.Contains("第一个周五"))
        {
            // Searches forward from day 1 of fromDate's month, so the result ignores fromDate's
            // day and can fall before it; the first Friday always lies between the 1st and the
            // 7th.
            var first = new DateTime(fromDate.Year, fromDate.Month, 1);
            while (first.DayOfWeek != DayOfWeek.Friday) first = first.AddDays(1);
            return first;
        }

        // 月初第一个周一 (OPEC+会议)
        if (rule.Contains("月初第一个周一"))
        {
            // As in the Friday case, the result lies between the 1st and 7th of fromDate's month
            // whatever fromDate's day is.
            var first = new DateTime(fromDate.Year, fromDate.Month, 1);
            while (first.DayOfWeek != DayOfWeek.Monday) first = first.AddDays(1);
            return first;
        }

        // FOMC（非固定日期，通过 FedMeetings 处理）
        if (rule.Contains("FOMC")) return fromDate;

        // 周几规则 "每周X"
        var weekMatch = Regex.Match(rule, @"每周([一二三四五六日](?:/[一二三四五六日])*)");
        // Each weekday listed after "每周" counts: "每周一/四" resolves to whichever of Monday and
        // Thursday comes first on or after fromDate, and "每周三凌晨" resolves to Wednesday.
        if (weekMatch.Success)
        {
            var weekMap = new Dictionary<string, DayOfWeek>
            {
                ["一"]=DayOfWeek.Monday,["二"]=DayOfWeek.Tuesday,["三"]=DayOfWeek.Wednesday,
                ["四"]=DayOfWeek.Thursday,["五"]=DayOfWeek.Friday,["六"]=DayOfWeek.Saturday,["日"]=DayOfWeek.Sunday
            };
            // Each listed weekday scores its forward distance from fromDate as (target − current +
            // 7) mod 7, with Sunday as 0, and the smallest score wins. Example: for a Tuesday (2),
            // '每周一/四' scores Monday 6 and Thursday 2, so Thursday is chosen; a weekday equal to
            // fromDate's own scores 0.
            var soonest = weekMatch.Groups[1].Value.Split('/').MinBy(w => ((int)weekMap[w] - (int)fromDate.DayOfWeek + 7) % 7)!;
            // The regex captures only characters that are keys of weekMap, so this lookup succeeds
            // for every match.
            if (weekMap.TryGetValue(soonest, out var target))
            {
                // The catch-up loop below moves the date to the first matching weekday on or
                // after fromDate.
                var first = new DateTime(fromDate.Year, fromDate.Month, 1);
                while (first.DayOfWeek != target) first = first.AddDays(1);
                while (first < fromDate) first = first.AddDays(7);
                // The result can fall in the next month when fromDate is near month end; callers
                // compare it against the tested day or the month bounds.
                return first;
            }
        }

        // 多日规则: "每月1/5/10/15/20/25日"
        var dayMatch = Regex.Match(rule, @"(\d+)(?:/(\d+))*");
        // Requires '每月' in the rule, so plain ranges such as '9-12日' fall through to the range
        // parser; dayMatch only confirms that a digit is present.
        if (rule.Contains("每月") && dayMatch.Success)
        {
            // Reads every number in the rule, with or without 日, keeps only values from 1 to 31,
            // and sorts them in ascending order.
            var days = Regex.Matches(rule, @"(\d+)日?")
                .Select(m => int.Parse(m.Groups[1].Value))
                .Where(d => d >= 1 && d <= 31)
                .OrderBy(d => d)
                .ToList();
            if (days.Count > 0)
            {
                // 选择不早于起始日的第一个日期
                var todayDay = fromDate.Day;
                // The day list is filtered to 1–31, so 0 from FirstOrDefault means no day matched.
                // The first listed day not before fromDate is chosen: from the 3rd,
                // "1/5/10/15/20/25" gives the 5th.
                int targetDay = days.FirstOrDefault(d => d >= todayDay);
                // When fromDate is past every listed day, the earliest listed day is returned even
                // though it is earlier than fromDate. From the 26th, '1/5/10/15/20/25' gives the
                // 1st of the same month, which the several-days caller discards because it does
                // not equal the tested day.
                if (targetDay == 0) targetDay = days[0]; // 没有匹配时取最早的一个
                var daysInMonth = DateTime.DaysInMonth(fromDate.Year, fromDate.Month);
                // A listed day beyond the month length is clamped, so 31 in February becomes the
                // 28th or 29th.
                return new DateTime(fromDate.Year, fromDate.Month, Math.Min(targetDay, daysInMonth));
            }
        }

        // "16-18日" 格式
        var rangeMatch = Regex.Match(rule, @"(\d+)[-~](\d+)");
        // Only the first number of a range is used. "9-12日" gives the 9th.
        // "15-18日(1/4/7/10月)" gives the 15th; the caller keeps it only in the listed months.
        // Of two ranges the first not starting before fromDate is taken: "1-2日/16-17日" gives the
        // 1st from the 1st and the 16th from the 2nd on.
        if (rangeMatch.Success)
        {
            while (int.Parse(rangeMatch.Groups[1].Value) < fromDate.Day && rangeMatch.NextMatch() is { Success: true } next) rangeMatch = next;
            // Only the start of the chosen range is used; a start beyond the month length is
            // clamped to the month's last day.
            var start = int.Parse(rangeMatch.Groups[1].Value);
            return new DateTime(fromDate.Year, fromDate.Month, Math.Min(start, DateTime.DaysInMonth(fromDate.Year, fromDate.Month)));
        }

        // 单日规则 "13日前后" (兜底)
        var singleDay = Regex.Match(rule, @"(\d+)日");
        if (singleDay.Success)
        {
            // The last numeric pattern: '13日前后' and '20日前后' give the 13th and the 20th, clamped to
            // the month length.
            var day = int.Parse(singleDay.Groups[1].Value);
            return new DateTime(fromDate.Year, fromDate.Month, Math.Min(day, DateTime.DaysInMonth(fromDate.Year, fromDate.Month)));
        }

        // A rule with no recognised pattern resolves to fromDate itself, which in the single-date
        // path is day 1 of the month.
        return fromDate; // 兜底
    }
}
