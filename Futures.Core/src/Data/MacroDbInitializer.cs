/*
 * Creates and seeds the PostgreSQL tables behind macro event rules, user-entered macro events and
 * event-to-product weights, using Dapper over one Npgsql connection. InitializeAsync opens the
 * connection and passes it through three steps in a fixed order: schema creation, rule seeding,
 * then weight seeding. Each step checks what is already there before it writes, so the whole run
 * can repeat on every start without duplicating active rows. Seeding reads two static in-code
 * lists. It inserts only titles or title/product pairs that are missing among active rows, then
 * reconciles release times, day rules and a fixed set of deactivated titles.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using Npgsql;
using Futures.Core.Logging;

namespace Futures.Core.Data;

/// <summary>
/// Holds only a connection string; every database step is a static method that receives an already
/// opened connection, so the instance itself carries no state beyond that string.
/// </summary>
public class MacroDbInitializer
{
    /// <summary>
    /// One logger shared by all instances and static methods, created under the "MacroDb" category
    /// when the type is first used.
    /// </summary>
    private static readonly ILogger _logger = LogManager.CreateLogger("MacroDb");
    /// <summary>
    /// Kept exactly as passed in; the constructor does no validation, so a null or malformed string
    /// only fails later, when InitializeAsync opens the connection.
    /// </summary>
    private readonly string _connectionString;

    public MacroDbInitializer(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Exposes the stored string unchanged so other code can open connections to the same database.
    /// </summary>
    public string ConnectionString => _connectionString;

    /// <summary>
    /// The steps run in order because seeding needs the tables and the release_time column to exist
    /// first. No transaction is opened, so each statement commits on its own. If a later step
    /// throws, the tables and rows written by earlier steps stay in place.
    /// </summary>
    public async Task InitializeAsync()
    {
        // await using disposes the connection when the method ends, including when a step throws,
        // so the helpers must not keep the connection beyond this call.
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // Rules are seeded before weights, although the weight rows store the event title as plain
        // text and the shown SQL declares no foreign key between the two tables.
        await CreateTablesAsync(conn);
        await SeedRulesAsync(conn);
        await SeedWeightsAsync(conn);
    }

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so repeated runs leave existing tables, columns and
    /// indexes as they are and only add what is missing.
    /// </summary>
    private static async Task CreateTablesAsync(NpgsqlConnection conn)
    {
        // All three tables and their indexes are sent as one multi-statement command. CREATE TABLE
        // IF NOT EXISTS does not change a table that already exists, so a column added to these
        // definitions later never reaches older databases. Such a column needs its own ADD COLUMN
        // IF NOT EXISTS, as release_time has below. The two partial indexes cover only non-deleted
        // user entries and only active weights, the row sets that the filters in this class and
        // the soft-delete flag single out.
        await conn.ExecuteAsync("""
            CREATE TABLE IF NOT EXISTS macro_event_rules (
                id BIGSERIAL PRIMARY KEY,
                title TEXT NOT NULL,
                day_rule TEXT NOT NULL DEFAULT '',
                description TEXT NOT NULL DEFAULT '',
                importance TEXT NOT NULL DEFAULT '中',
                impact_hint TEXT NOT NULL DEFAULT '',
                data_source TEXT NOT NULL DEFAULT '',
                relevant_products_json TEXT NOT NULL DEFAULT '[]',
                is_active BOOLEAN NOT NULL DEFAULT TRUE,
                created_at TIMESTAMPTZ NOT NULL DEFAULT NOW()
            );

            CREATE INDEX IF NOT EXISTS idx_macro_event_rules_active ON macro_event_rules(is_active);

            CREATE TABLE IF NOT EXISTS macro_user_entries (
                id TEXT PRIMARY KEY,
                title TEXT NOT NULL,
                event_time TIMESTAMPTZ NOT NULL,
                importance TEXT NOT NULL DEFAULT '中',
                previous_value TEXT,
                forecast_value TEXT,
                actual_value TEXT,
                surprise_score DOUBLE PRECISION,
                relevant_products_json TEXT NOT NULL DEFAULT '[]',
                source_note TEXT NOT NULL DEFAULT '',
                remark TEXT NOT NULL DEFAULT '',
                created_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
                modified_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
                is_deleted BOOLEAN NOT NULL DEFAULT FALSE
            );

            CREATE INDEX IF NOT EXISTS idx_macro_user_entries_event_time ON macro_user_entries(event_time);
            CREATE INDEX IF NOT EXISTS idx_macro_user_entries_title ON macro_user_entries(title);
            CREATE INDEX IF NOT EXISTS idx_macro_user_entries_not_deleted ON macro_user_entries(is_deleted) WHERE NOT is_deleted;

            CREATE TABLE IF NOT EXISTS macro_product_weights (
                id TEXT PRIMARY KEY,
                event_title TEXT NOT NULL,
                product_id TEXT NOT NULL,
                direction INTEGER NOT NULL DEFAULT 0,
                weight DOUBLE PRECISION NOT NULL DEFAULT 0.5,
                note TEXT NOT NULL DEFAULT '',
                is_active BOOLEAN NOT NULL DEFAULT TRUE,
                created_at TIMESTAMPTZ NOT NULL DEFAULT NOW()
            );

            CREATE INDEX IF NOT EXISTS idx_macro_product_weights_product ON macro_product_weights(product_id);
            CREATE INDEX IF NOT EXISTS idx_macro_product_weights_event ON macro_product_weights(event_title);
            CREATE INDEX IF NOT EXISTS idx_macro_product_weights_active ON macro_product_weights(is_active) WHERE is_active;
            """);

        // Adds release_time to rule tables that lack it. NOT NULL with DEFAULT '' fills every
        // existing row with an empty string, and that empty string is exactly what the
        // release-time backfill in SeedRulesAsync looks for.
        await conn.ExecuteAsync(
            "ALTER TABLE macro_event_rules ADD COLUMN IF NOT EXISTS release_time TEXT NOT NULL DEFAULT ''");

        // Logged after both statements finish, so it does not appear if either one throws.
        _logger.LogInformation("数据库表已确保存在");
    }

    /// <summary>
    /// Public so other code can run the same active-title check on a connection it has already
    /// opened; the connection must be open before the call.
    /// </summary>
    public static async Task<HashSet<string>> GetExistingRuleTitlesAsync(NpgsqlConnection conn)
    {
        // Only active rows are read, so a title whose rows are all deactivated counts as missing
        // and would be inserted again by SeedRulesAsync.
        var titles = await conn.QueryAsync<string>(
            "SELECT title FROM macro_event_rules WHERE is_active = TRUE");
        // The set ignores case, so "FOMC" and "fomc" count as one title and repeated titles
        // collapse into one entry. The set's Count is therefore the number of distinct titles, not
        // the number of rows.
        return new HashSet<string>(titles, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs four passes over the rules table in a fixed order: insert missing built-in titles, fill
    /// blank release times, overwrite changed day rules on active rows, then deactivate a fixed
    /// list of titles. Each pass issues one statement per entry.
    /// </summary>
    private static async Task SeedRulesAsync(NpgsqlConnection conn)
    {
        // This snapshot is taken once, before any insert, and is never updated inside the loop.
        // Two entries in BuiltInRules with the same title (ignoring case) would therefore both be
        // inserted in one run.
        var existing = await GetExistingRuleTitlesAsync(conn);

        var insertCount = 0;
        foreach (var rule in BuiltInRules)
        {
            // The check here ignores case, but the later UPDATE statements compare titles with
            // PostgreSQL's exact, case-sensitive equality. A stored title that differs from a
            // built-in one only in case is skipped here and also left untouched by those updates.
            if (existing.Contains(rule.Title)) continue;

            // Named parameters are bound from an anonymous object whose property names match the @
            // placeholders. id, is_active and created_at take their column defaults, so every new
            // rule starts active.
            await conn.ExecuteAsync("""
                INSERT INTO macro_event_rules (title, day_rule, description, importance, impact_hint, data_source, relevant_products_json, release_time)
                VALUES (@Title, @DayRule, @Description, @Importance, @ImpactHint, @DataSource, @ProductsJson, @ReleaseTime)
                """, new { Title = rule.Title, DayRule = rule.DayRule, Description = rule.Description, Importance = rule.Importance, ImpactHint = rule.ImpactHint, DataSource = rule.DataSource, ProductsJson = rule.RelevantProductsJson, ReleaseTime = rule.ReleaseTime });
            insertCount++;
        }

        // Backfills release times for rows that already existed. Only rows whose release_time is
        // still the empty string are changed, so a non-empty value stored in the row is never
        // overwritten. For example, a "美国 CPI" row holding '' becomes "20:30", while one holding
        // "21:30" keeps it. This update has no is_active filter, so inactive rows with a matching
        // title are filled as well.
        var updateCount = 0;
        foreach (var rule in BuiltInRules)
        {
            // Entries with no release time are skipped so the backfill never writes an empty
            // value.
            if (string.IsNullOrEmpty(rule.ReleaseTime)) continue;
            var rows = await conn.ExecuteAsync("""
                UPDATE macro_event_rules SET release_time = @ReleaseTime
                WHERE title = @Title AND release_time = ''
                """, new { ReleaseTime = rule.ReleaseTime, Title = rule.Title });
            // The returned count is the number of rows changed across all matching titles, so one
            // title stored in several rows adds more than one.
            updateCount += rows;
        }

        // Unlike the release-time pass, this one overwrites any differing day_rule on active rows,
        // so the built-in value replaces a changed value on every run. For example, an active "中国
        // CPI" row with "10日" is set back to "9-10日", and a row already holding "9-10日" matches
        // zero rows.
        var dayRuleUpdateCount = 0;
        foreach (var rule in BuiltInRules)
        {
            // Entries with an empty DayRule are skipped so an existing rule is never cleared.
            if (string.IsNullOrEmpty(rule.DayRule)) continue;
            var rows = await conn.ExecuteAsync("""
                UPDATE macro_event_rules SET day_rule = @DayRule
                WHERE title = @Title AND day_rule != @DayRule AND is_active = TRUE
                """, new { DayRule = rule.DayRule, Title = rule.Title });
            dayRuleUpdateCount += rows;
        }

        // Combined titles listed here are turned off rather than deleted, so their rows and ids
        // remain. A title that appears both here and in BuiltInRules would be inserted as a new
        // active row on each run, because the existing set sees only active titles, and then
        // deactivated again by this pass.
        var deactivateTitles = new[]
        {
            "中国 CPI / PPI",
            "美国新屋开工/营建许可",
            "中国社会融资规模/新增人民币贷款/M2",
            "USDA 豆粕/豆油出口销售周报",
            "USDA 豆粕/豆油出口检验周报",
            "PTA 产业链库存/开工率",
            "甲醇港口库存/开工率",
            "玻璃深加工/库存",
            "焦化厂开工率/库存",
            "中国生猪存栏/能繁母猪",
            "中国生猪出栏/价格",
            "中国央行7天逆回购操作利率",
            "中国央行14天逆回购操作利率",
            "LME铜注册仓单/注销仓单",
            "LME铝注册仓单/注销仓单",
            "SHFE铜仓单日报",
            "SHFE铝仓单日报",
            "SHFE螺纹钢仓单日报",
            "SMM 1#铜现货升贴水",
            "Mysteel 建筑钢材日度成交量",
            "中国沿海八省电厂日耗煤",
            "SMM碳酸锂现货价格",
            "中国生猪日度价格",
        };
        var deactivateCount = 0;
        // Runs after the insert pass, so a listed title has already been checked against
        // BuiltInRules inserts before it is switched off. The is_active = TRUE filter makes repeat
        // runs match zero rows.
        foreach (var title in deactivateTitles)
        {
            var rows = await conn.ExecuteAsync(
                "UPDATE macro_event_rules SET is_active = FALSE WHERE title = @Title AND is_active = TRUE",
                new { Title = title });
            deactivateCount += rows;
        }

        // Reports the distinct active titles found before seeding and the number of rules
        // inserted.
        _logger.LogInformation($"事件规则: 已存在 {existing.Count} 条，新增 {insertCount} 条");
    }

    /// <summary>
    /// Uses the same snapshot-then-insert pattern as rule seeding, keyed on the event title
    /// together with the product id. Weights are only ever inserted here, never updated or
    /// deactivated.
    /// </summary>
    private static async Task SeedWeightsAsync(NpgsqlConnection conn)
    {
        // Dapper maps the two selected columns by position into the value tuple, event_title first
        // and product_id second.
        var existingWeights = await conn.QueryAsync<(string EventTitle, string ProductId)>(
            "SELECT event_title, product_id FROM macro_product_weights WHERE is_active = TRUE");
        // Pairs are joined with "|" into one string key and compared ignoring case. For example,
        // an active row ("中国 CPI", "*") gives "中国 CPI|*", which matches the DefaultWeights entry
        // and skips it. Inactive rows are not read, so a deactivated pair would be inserted again
        // as a new active row.
        var existingPairs = new HashSet<string>(
            existingWeights.Select(w => $"{w.EventTitle}|{w.ProductId}"),
            StringComparer.OrdinalIgnoreCase);

        var insertCount = 0;
        // existingPairs is not updated inside the loop, so keep each title/product pair unique in
        // DefaultWeights, or a repeated pair is inserted twice in one run.
        foreach (var w in DefaultWeights)
        {
            var key = $"{w.EventTitle}|{w.ProductId}";
            if (existingPairs.Contains(key)) continue;

            // is_active is written as a literal TRUE. created_at takes its column default, and
            // direction and weight come from the list instead of the column defaults of 0 and 0.5.
            await conn.ExecuteAsync("""
                INSERT INTO macro_product_weights (id, event_title, product_id, direction, weight, note, is_active)
                VALUES (@Id, @EventTitle, @ProductId, @Direction, @Weight, @Note, TRUE)
                """, new
            {
                Id = Guid.NewGuid().ToString("N"),
                EventTitle = w.EventTitle,
                ProductId = w.ProductId,
                Direction = w.Direction,
                Weight = w.Weight,
                Note = w.Note
            });
            insertCount++;
        }

        // existingPairs.Count counts distinct keys ignoring case, so several active rows with the
        // same pair count once.
        _logger.LogInformation($"权重初始化: 已存在 {existingPairs.Count} 条，新增 {insertCount} 条");
    }

    /// <summary>
    /// Built-in rule rows in column order: title, day rule text, description, importance, impact
    /// hint, data source, product-id JSON array, and release time as "HH:mm". The Title values are
    /// the keys that the insert and update passes and the DefaultWeights entries match on. An entry
    /// with "[]" as its product list is stored as an empty JSON array, the same as the column
    /// default. The number in the constructor is only the initial capacity and does not limit how
    /// many entries the list holds.
    /// </summary>
    private static readonly List<(string Title, string DayRule, string Description, string Importance, string ImpactHint, string DataSource, string RelevantProductsJson, string ReleaseTime)> BuiltInRules = new List<(string, string, string, string, string, string, string, string)>(93)
    {
        // === 宏观 ===
        ("美联储利率决议 (FOMC)", "FOMC", "美联储公布利率决议及经济预期，影响所有品种", "高", "若降息/偏鸽→利多贵金属/有色；若加息/偏鹰→利空", "美联储官网 federalreserve.gov 或 金十数据 jin10.com 中文解读", "[]", "02:00"),
        ("中国 PMI (制造业)", "月末最后一天", "国家统计局发布月度PMI，反映制造业景气度", "高", "若>50且高于前值→利多黑色系/有色/能化；若<50→利空", "国家统计局 stats.gov.cn → 数据查询 → PMI", "[]", "09:30"),
        ("中国 CPI", "9-10日", "国家统计局发布月度CPI通胀数据", "高", "若CPI回升→利多商品整体；若通缩加剧→利空", "国家统计局 stats.gov.cn → 数据查询 → CPI", "[]", "09:30"),
        ("中国 PPI", "9-10日", "国家统计局发布月度PPI通胀数据", "高", "若PPI回升→利多工业品；若通缩加剧→利空", "国家统计局 stats.gov.cn → 数据查询 → PPI", "[]", "09:30"),
        ("中国进出口数据", "7-8日", "海关总署发布月度贸易数据", "中", "若出口超预期→利多有色/化工等出口导向品种", "海关总署 customs.gov.cn → 统计数据", "[]", "10:00"),
        ("中国 GDP", "15-18日(1/4/7/10月)", "季度GDP数据发布", "高", "若GDP超预期→全面利多；若低于预期→利空", "国家统计局 stats.gov.cn → GDP数据", "[]", "10:00"),
        ("美国 PCE (个人消费支出)", "月末", "美联储偏好的通胀指标", "高", "若PCE超预期上升→加息预期升温，利空贵金属/有色", "美国经济分析局(BEA) bea.gov", "[]", "20:30"),
        ("美国 CPI", "13日前后", "美国劳工部发布CPI通胀数据", "高", "若CPI超预期→加息预期升温，利空黄金/铜；若低于预期→利多", "美国劳工统计局(BLS) bls.gov/cpi", "[]", "20:30"),
        ("美国 非农就业", "第一个周五", "美国非农就业数据，影响美联储政策预期", "高", "若非农超预期→加息预期升温→利空贵金属；若低于预期→利多", "美国劳工统计局(BLS) bls.gov/jobs", "[]", "20:30"),
        ("美国初请失业金人数", "每周四", "美国劳工部每周初请失业金人数", "高", "若初请人数超预期上升→利空美元/利多贵金属；下降→利空贵金属", "美国劳工统计局(BLS) → 就业数据", "[]", "20:30"),
        ("美国ADP就业人数 (小非农)", "每月初(周三)", "ADP发布私人部门就业数据，作为非农先行指标", "高", "若ADP超预期→推测非农利好→利空贵金属；低于预期→利多贵金属", "ADP Research Institute adpemploymentreport.com", "[]", "20:15"),
        ("美国ISM制造业PMI", "每月1日", "美国供应管理协会制造业PMI，权威性高于Markit PMI", "高", "若>50且超预期→利多工业品需求预期；<50→利空", "ISM官网 ismworld.org → Manufacturing PMI", "[]", "22:00"),
        ("美国ISM非制造业PMI", "每月3日", "美国供应管理协会非制造业PMI，反映服务业景气度", "中", "若>50且超预期→利多整体市场情绪；<50→利空", "ISM官网 ismworld.org → Services PMI", "[]", "22:00"),
        ("美国零售销售月率", "每月15日", "美国商务部发布月度零售销售数据", "高", "若零售超预期→消费强劲，利多工业品；低于预期→利空", "美国商务部 census.gov/retail", "[]", "20:30"),
        ("美国耐用品订单月率", "25日前后", "美国商务部发布月度耐用品订单数据，反映制造业投资和工业品需求", "高", "若耐用品订单超预期→利多有色/黑色系等工业品需求预期；低于预期→利空", "美国商务部 census.gov → 耐用品订单", "[]", "20:30"),
        ("美国新屋开工", "16-18日", "美国商务部月度新屋开工数据，反映房地产市场景气度", "中", "若新屋开工超预期→利多铜/木材等地产相关商品；低于预期→利空", "美国商务部 census.gov → 新屋开工", "[]", "20:30"),
        ("美国营建许可", "16-18日", "美国商务部月度营建许可数据，反映房地产市场景气度", "中", "若营建许可超预期→利多铜/木材等地产相关商品；低于预期→利空", "美国商务部 census.gov → 营建许可", "[]", "20:30"),
        ("EIA天然气库存周报", "每周四(22:30)", "美国天然气库存变化数据，影响天然气及关联能源品种", "中", "若库存超预期下降→利多天然气/LPG；库存上升→利空", "EIA官网 eia.gov → 天然气库存", "[\"lpg\",\"pg\"]", "22:30"),
        ("贝克休斯石油钻井数", "每周六(01:00)", "美国活跃石油/天然气钻机数量变化，反映页岩油产出趋势", "中", "若钻井数下降(页岩油减产预期)→利多原油；上升→利空", "BakerHughes官网 bakerhughes.com → 钻井数", "[\"sc\",\"lu\",\"fu\"]", "01:00"),
        ("欧央行利率决议", "每6周(周四)", "欧洲央行利率决议及货币政策声明，影响欧元/美元汇率进而影响商品", "高", "若欧央行加息/偏鹰→利空美元→利多黄金/有色；降息/偏鸽→利多美元→利空商品", "欧洲央行(ECB) ecb.europa.eu → 货币政策", "[]", "20:15"),
        // === 宏观-国内经济数据 ===
        ("财新中国 PMI", "1-2日", "财新发布制造业/服务业PMI", "中", "若>50且高于前值→利多出口导向品种；反之利空", "财新网 caixin.com → PMI专栏", "[]", "09:45"),
        ("中国规模以上工业企业利润 (累计同比)", "27日前后", "国家统计局发布1-当月累计规模以上工业企业利润同比增速", "中", "若累计利润增速回升→利多商品整体需求预期；回落→利空", "国家统计局 stats.gov.cn → 工业企业利润", "[]", "09:30"),
        ("中国规模以上工业企业利润 (单月同比)", "27日前后", "国家统计局发布当月规模以上工业企业利润同比增速（边际波动更大）", "中", "若单月利润增速超预期→利多商品整体需求预期；低于预期→利空", "国家统计局 stats.gov.cn → 工业企业利润", "[]", "09:30"),
        ("中国央行 MLF/逆回购操作", "月中(15日前后)", "央行MLF续作及逆回购操作规模", "高", "若超额续作MLF+净投放→利多流动性敏感品种；缩量→利空", "中国人民银行 pbc.gov.cn → 公开市场操作", "[]", "09:20"),
        ("中国社会融资规模", "10-15日", "央行发布月度社融数据，反映信用扩张", "高", "若社融超预期→利多黑色系/有色/商品整体；低于预期→利空", "中国人民银行 pbc.gov.cn → 金融统计数据", "[]", "16:00"),
        ("中国新增人民币贷款", "10-15日", "央行发布月度新增人民币贷款数据，反映信贷需求", "高", "若新增贷款超预期→利多黑色系/有色；低于预期→利空", "中国人民银行 pbc.gov.cn → 金融统计数据", "[]", "16:00"),
        ("中国M2货币供应量", "10-15日", "央行发布月度M2货币供应量数据，反映市场流动性", "高", "若M2超预期→利多商品整体；低于预期→利空", "中国人民银行 pbc.gov.cn → 金融统计数据", "[]", "16:00"),
        ("中国LPR (贷款市场报价利率)", "每月20日", "一年期/五年期LPR报价，影响信贷成本和市场利率预期", "高", "若LPR下调→利多商品（降低融资成本）；LPR不变/上调→中性偏利空", "中国人民银行 pbc.gov.cn → LPR报价", "[]", "09:15"),
        ("中国工业增加值", "15-16日", "国家统计局月度规模以上工业增加值同比增速", "高", "若工业增加值超预期→利多黑色系/有色/化工；低于预期→利空", "国家统计局 stats.gov.cn → 工业", "[]", "10:00"),
        ("中国社会消费品零售总额", "15-16日", "中国月度社消零售总额同比增速", "中", "若社消超预期回升→利多商品需求预期；持续低迷→利空", "国家统计局 stats.gov.cn → 消费市场", "[]", "10:00"),
        // === 农产品 ===
        ("USDA 月度供需报告 (WASDE)", "9-12日", "影响豆粕/豆油/玉米/棉花/小麦等农产品", "高", "若美豆单产/库存下调→利多豆粕/豆油；上调→利空", "USDA官网 usda.gov 或 中国粮油商务网 / 天下粮仓 中文解读", "[\"m\",\"y\",\"a\",\"b\",\"c\",\"cf\",\"sr\",\"rm\",\"oi\"]", "00:00"),
        ("USDA 玉米出口销售周报", "每周四", "美国玉米出口销售数据", "中", "若出口销售大增→利多玉米；下降→利空", "USDA FAS apps.fas.usda.gov/esrquery", "[\"c\"]", "20:30"),
        ("USDA 大豆出口销售周报", "每周四", "美国大豆出口销售数据", "中", "若出口销售大增→利多大豆；下降→利空", "USDA FAS apps.fas.usda.gov/esrquery", "[\"a\",\"b\"]", "20:30"),
        ("USDA 豆粕出口销售周报", "每周四", "美国豆粕出口销售数据", "中", "若出口销售大增→利多豆粕；下降→利空", "USDA FAS apps.fas.usda.gov/esrquery", "[\"m\"]", "20:30"),
        ("USDA 豆油出口销售周报", "每周四", "美国豆油出口销售数据", "中", "若出口销售大增→利多豆油；下降→利空", "USDA FAS apps.fas.usda.gov/esrquery", "[\"y\"]", "20:30"),
        ("USDA 小麦出口销售周报", "每周四", "美国小麦出口销售数据", "中", "若出口销售大增→利多小麦；下降→利空", "USDA FAS apps.fas.usda.gov/esrquery", "[\"wh\",\"pm\"]", "20:30"),
        ("USDA 棉花出口销售周报", "每周四", "美国棉花出口销售数据", "中", "若出口销售增长→利多棉花；下降→利空", "USDA FAS apps.fas.usda.gov/esrquery", "[\"cf\"]", "20:30"),
        ("USDA 玉米出口检验周报", "每周一", "美国玉米出口检验数据，领先出口销售一周", "中", "若检验量增长→预示出口需求旺盛，利多玉米", "USDA FAS apps.fas.usda.gov/esrquery", "[\"c\"]", "20:30"),
        ("USDA 大豆出口检验周报", "每周一", "美国大豆出口检验数据，领先出口销售一周", "中", "若检验量增长→预示出口需求旺盛，利多大豆", "USDA FAS apps.fas.usda.gov/esrquery", "[\"a\",\"b\"]", "20:30"),
        ("USDA 豆粕出口检验周报", "每周一", "美国豆粕出口检验数据，领先出口销售一周", "中", "若检验量增长→预示出口需求旺盛，利多豆粕", "USDA FAS apps.fas.usda.gov/esrquery", "[\"m\"]", "20:30"),
        ("USDA 豆油出口检验周报", "每周一", "美国豆油出口检验数据，领先出口销售一周", "中", "若检验量增长→预示出口需求旺盛，利多豆油", "USDA FAS apps.fas.usda.gov/esrquery", "[\"y\"]", "20:30"),
        ("USDA 小麦出口检验周报", "每周一", "美国小麦出口检验数据，领先出口销售一周", "中", "若检验量增长→预示出口需求旺盛，利多小麦", "USDA FAS apps.fas.usda.gov/esrquery", "[\"wh\",\"pm\"]", "20:30"),
        ("USDA 棉花出口检验周报", "每周一", "美国棉花出口检验数据，领先出口销售一周", "中", "若检验量增长→预示出口需求旺盛，利多棉花", "USDA FAS apps.fas.usda.gov/esrquery", "[\"cf\"]", "20:30"),
        ("USDA 季度库存报告", "月末(3/6/9/12月)", "美国农产品季度库存数据", "高", "若库存低于预期→利多；库存高于预期→利空", "USDA NASS nass.usda.gov → Grain Stocks", "[\"m\",\"y\",\"a\",\"b\",\"c\",\"cf\"]", "00:00"),
        ("NOPA 月度压榨报告", "15-16日", "美国大豆压榨量数据，影响豆粕/豆油", "高", "若压榨量高于预期→利多豆粕/豆油（需求旺盛）", "NOPA官网 nopa.org → 统计数据", "[\"m\",\"y\",\"a\",\"b\"]", "00:00"),
        ("中国大豆到港数据", "月末", "中国海关大豆进口到港量", "中", "若到港量超预期→利空豆粕（供应增加）；低于预期→利多", "海关总署 customs.gov.cn / Mysteel农产品", "[\"m\",\"y\",\"a\",\"b\"]", "15:00"),
        ("中国大豆港口库存", "每周", "进口大豆港口库存变化", "中", "若港口库存去化→利多豆粕/豆油；累库→利空", "Mysteel农产品 / 中国粮油商务网", "[\"m\",\"y\",\"a\",\"b\"]", "15:00"),
        ("中国豆油商业库存", "每周", "国内豆油商业库存变化", "中", "若库存下降→利多豆油；累库→利空", "Mysteel农产品 / 中国粮油商务网", "[\"m\",\"y\"]", "15:00"),
        ("中国棕榈油商业库存", "每周", "国内棕榈油商业库存变化", "中", "若库存下降→利多棕榈油；累库→利空", "Mysteel农产品 / 中国粮油商务网", "[\"p\"]", "15:00"),
        ("MPOB 月度供需报告", "10-12日", "马来西亚棕榈油产量/库存/出口数据", "高", "若库存/产量下降→利多棕榈油；库存上升→利空", "马来西亚棕榈油局(MPOB) mpob.gov.my", "[\"p\"]", "13:00"),
        ("ITS/Amspec 船运数据", "每月1/5/10/15/20/25日", "马来西亚/印尼棕榈油出口装运数据", "中", "若出口环比增长→利多棕榈油；出口下降→利空", "ITS/Amspec → 文华财经/Wind查看", "[\"p\"]", "12:00"),
        ("巴西 Unica 双周报", "1-2日/16-17日", "巴西中南部甘蔗压榨及糖产量数据", "高", "若糖产量/制糖比下降→利多白糖；产量超预期→利空", "沐甜科技 msweet.com.cn → 巴西糖产销量数据", "[\"sr\"]", "00:00"),
        ("中国白糖产销数据", "5-6日", "中国月度食糖产销进度数据", "中", "若销量>产量(去库)→利多白糖；反之利空", "沐甜科技 msweet.com.cn → 国内糖产销数据", "[\"sr\"]", "15:00"),
        ("ISO 全球糖市供需报告", "20日前后", "国际糖业组织全球糖市供需预估", "中", "若全球糖市缺口扩大→利多白糖；过剩扩大→利空", "沐甜科技 msweet.com.cn (原广西糖网) → 国际糖市报告", "[\"sr\"]", "16:00"),
        // === 能源/化工 ===
        ("OPEC+ 月度会议", "月初第一个周一", "OPEC+产量政策会议，影响原油及能化品种", "高", "若OPEC+减产/延长减产→利多原油；增产→利空", "OPEC官网 opec.org → Meetings", "[\"sc\",\"lu\",\"fu\",\"bu\"]", "16:00"),
        ("EIA 原油库存周报", "每周三", "美国商业原油/汽油/馏分油库存变化", "高", "若库存超预期下降→利多原油；库存上升→利空", "EIA官网 eia.gov 或 金十数据 jin10.com / 文华财经 中文摘要", "[\"sc\",\"lu\",\"fu\",\"bu\"]", "22:30"),
        ("API 原油库存周报", "每周三凌晨", "美国石油协会原油库存先行数据", "中", "若库存下降→利多原油（先行指标，验证EIA预期）", "API → 文华财经/Wind/金十数据查看", "[\"sc\",\"lu\",\"fu\",\"bu\"]", "04:30"),
        ("IEA 月度原油市场报告", "15-16日", "国际能源署全球原油供需展望", "高", "若IEA上调需求预测/下调供应→利多原油；反之利空", "IEA官网 iea.org → Oil Market Report", "[\"sc\",\"lu\",\"fu\"]", "16:00"),
        ("PTA 产业链库存", "每周五", "PTA工厂库存及加工差数据", "中", "若库存下降→利多PTA；累库→利空", "CCF化纤信息网 ccfei.com / 隆众资讯 oileader.com", "[\"ta\",\"pf\",\"px\"]", "16:00"),
        ("PTA 开工率", "每周五", "PTA装置开工率数据", "中", "若低开工→利多PTA（供应减少）；高开工→利空", "CCF化纤信息网 ccfei.com / 隆众资讯 oileader.com", "[\"ta\",\"pf\",\"px\"]", "16:00"),
        ("甲醇港口库存", "每周四", "甲醇港口库存数据", "中", "若港口库存下降→利多甲醇；累库→利空", "隆众资讯 oileader.com / 金联创 jydata.com", "[\"ma\"]", "15:30"),
        ("甲醇开工率", "每周四", "甲醇装置开工率数据", "中", "若低开工→利多甲醇（供应减少）；高开工→利空", "隆众资讯 oileader.com / 金联创 jydata.com", "[\"ma\"]", "15:30"),
        ("纯碱企业库存", "每周四", "纯碱企业库存及开工率数据", "中", "若库存下降→利多纯碱；累库→利空", "隆众资讯 / 卓创资讯 sci99.com", "[\"sa\"]", "15:30"),
        ("玻璃深加工数据", "每周五", "浮法玻璃日度产销数据", "中", "若产销率>100%→利多玻璃；产销率下降→利空", "隆众资讯 / 卓创资讯 sci99.com", "[\"fg\"]", "15:30"),
        ("玻璃库存数据", "每周五", "浮法玻璃库存数据", "中", "若库存下降→利多玻璃；累库→利空", "隆众资讯 / 卓创资讯 sci99.com", "[\"fg\"]", "15:30"),
        ("乙二醇 (EG) 港口库存", "每周一", "乙二醇华东港口库存数据", "中", "若港口库存下降→利多EG；累库→利空", "隆众资讯 / 华瑞信息 ccfei.com", "[\"eg\"]", "15:30"),
        // === 黑色系 ===
        ("中国粗钢产量数据", "15-16日", "国家统计局月度粗钢/生铁/钢材产量", "高", "若粗钢产量下降(减产)→利多螺纹/热卷/玻璃；产量增长→利空", "国家统计局 stats.gov.cn / 中钢协", "[\"rb\",\"hc\",\"i\",\"ss\",\"wr\",\"fg\"]", "10:00"),
        ("中国房地产开发数据", "15-16日", "房地产开发投资/新开工/销售面积", "高", "若新开工/销售面积好转→利多黑色系/玻璃；持续下滑→利空", "国家统计局 stats.gov.cn → 房地产开发投资", "[\"rb\",\"hc\",\"i\",\"fg\"]", "10:00"),
        ("中国基建投资数据", "15-16日", "基础设施投资（不含电力）累计同比", "高", "若基建投资增速加快→利多螺纹/热卷/铁矿/玻璃；放缓→利空", "国家统计局 stats.gov.cn → 固定资产投资", "[\"rb\",\"hc\",\"i\",\"fg\"]", "10:00"),
        ("Mysteel 钢材周度数据", "每周四", "螺纹钢/热卷产量、社库、厂库、表需", "高", "若社库去库+表需回升→利多螺纹/热卷；累库+表需下降→利空", "Mysteel 我的钢铁网 mysteel.com → 库存数据", "[\"rb\",\"hc\"]", "15:30"),
        ("钢银电商全国城市库存", "每周一", "钢银电商发布全国城市钢材库存变化", "中", "若库存下降→利多螺纹/热卷；累库→利空", "钢银电商 banksteel.com → 库存数据", "[\"rb\",\"hc\",\"wr\"]", "11:30"),
        ("铁矿石港口库存", "每周五", "Mysteel 45港铁矿石库存及疏港量", "中", "若港口库存下降+疏港量提升→利多铁矿；累库→利空", "Mysteel 我的钢铁网 mysteel.com → 铁矿石库存", "[\"i\"]", "18:00"),
        ("Mysteel 澳洲铁矿发货量", "每周一", "Mysteel发布澳洲铁矿石发货量（Port Hedland/Dampier等港口→中国）", "高", "澳洲发货量下降→未来到港减少，利多铁矿；发货量上升→利空", "Mysteel 我的钢铁网 mysteel.com → 澳洲铁矿发货", "[\"i\"]", "18:00"),
        ("Mysteel 巴西铁矿发货量", "每周一", "Mysteel发布巴西铁矿石发货量（Tubarão/PDM等港口→中国）", "高", "巴西发货量下降→未来到港减少，利多铁矿；发货量上升→利空", "Mysteel 我的钢铁网 mysteel.com → 巴西铁矿发货", "[\"i\"]", "18:00"),
        ("达拉斯联储制造业活动指数", "月末", "美国达拉斯联储制造业活动调查", "中", "若指数回升→利多工业品需求预期；下降→利空", "达拉斯联储 dallasefed.org → 制造业调查", "[]", "22:00"),
        ("焦化厂开工率", "每周五", "独立焦化厂开工率数据", "中", "若开工率下降→利多焦炭/焦煤（供应减少）", "Mysteel 我的钢铁网 mysteel.com → 煤焦数据", "[\"j\",\"jm\"]", "15:30"),
        ("焦化厂库存", "每周五", "焦炭库存数据", "中", "若库存去化→利多焦炭/焦煤；累库→利空", "Mysteel 我的钢铁网 mysteel.com → 煤焦数据", "[\"j\",\"jm\"]", "15:30"),
        // === 有色金属 ===
        ("LME 有色金属库存周报", "每周五", "伦敦金属交易所铜/铝/锌/铅/镍/锡库存", "高", "若LME库存下降→利多有色金属；库存上升→利空", "LME官网 lme.com → Market Data → Stocks", "[\"cu\",\"al\",\"zn\",\"pb\",\"ni\",\"sn\"]", "18:00"),
        ("中国铜精矿 TC/RC", "每周五", "中国进口铜精矿加工费，反映铜矿供需", "中", "若TC/RC下降(矿端偏紧)→利多铜价；TC上升→利空", "Mysteel / 安泰科 antaike.com", "[\"cu\",\"bc\"]", "15:30"),
        ("中国电解铝社会库存", "每周一/四", "中国电解铝社会库存变化", "中", "若社会库存去化→利多铝/氧化铝；累库→利空", "SMM上海有色网 smm.cn → 铝库存", "[\"al\",\"ao\"]", "15:00"),
        ("COMEX 黄金持仓报告 (COT)", "每周六", "CFTC黄金持仓报告，看投机净多/净空变化", "中", "若投机净多增加→看多黄金；净多减少→看空", "CFTC cftc.gov/dea/futures/deacmxsf.htm", "[\"au\"]", "03:30"),
        ("COMEX 白银持仓报告 (COT)", "每周六", "CFTC白银持仓报告，看投机净多/净空变化", "中", "若投机净多增加→看多白银；净多减少→看空", "CFTC cftc.gov/dea/futures/deacmxsf.htm", "[\"ag\"]", "03:30"),
        // === 畜牧 ===
        ("中国生猪存栏", "15-16日", "农业农村部月度生猪存栏数据", "高", "若存栏下降→未来供给减少，利多生猪；存栏上升→利空", "农业农村部 moa.gov.cn → 畜牧业 → 生猪存栏", "[\"lh\"]", "15:00"),
        ("中国能繁母猪存栏", "15-16日", "农业农村部月度能繁母猪存栏数据", "高", "若能繁母猪存栏下降→未来供给减少，利多生猪；存栏上升→利空", "农业农村部 moa.gov.cn → 畜牧业 → 生猪存栏", "[\"lh\"]", "15:00"),
        ("中国生猪出栏", "月末", "仔猪/生猪出栏数据", "中", "若出栏量下降→利多生猪；出栏增加→利空", "农业农村部 / 猪易网 zhue.com.cn", "[\"lh\"]", "15:00"),
        ("中国生猪价格", "月末", "猪肉价格周度数据", "中", "若猪价回升→利多生猪；猪价下跌→利空", "农业农村部 / 猪易网 zhue.com.cn", "[\"lh\"]", "15:00"),
        // === 新能源 ===
        ("中国新能源汽车产销数据", "10-12日", "中汽协发布新能源汽车月度产销数据，影响碳酸锂", "高", "若新能源车产销超预期→利多碳酸锂（电池需求）；低于预期→利空", "中汽协 caam.org.cn / 乘联会 cpea.org.cn", "[\"lc\",\"si\"]", "14:00"),
        ("碳酸锂库存数据", "月末", "碳酸锂社会库存及开工率", "中", "若库存下降+低开工→利多碳酸锂；累库→利空", "SMM上海有色网 smm.cn / 百川盈孚 baiinfo.com", "[\"lc\"]", "15:00"),
        ("工业硅库存数据", "月末", "工业硅社会库存及开工率", "中", "若库存下降+低开工→利多工业硅；累库→利空", "SMM上海有色网 smm.cn / 百川盈孚 baiinfo.com", "[\"si\"]", "15:00"),
        // === 天气/农业生长季节 ===
        ("USDA大豆生长优良率", "每周一(4月-10月)", "USDA每周发布美国大豆生长优良率、开花率、结荚率（生长季节4-10月）", "高", "若优良率周环比下降→天气炒作→利多豆粕/豆油/大豆；优良率稳定→中性", "USDA NASS nass.usda.gov → Crop Progress", "[\"m\",\"y\",\"a\",\"b\"]", "20:00"),
        ("USDA玉米生长优良率", "每周一(4月-10月)", "USDA每周发布美国玉米生长优良率、抽穗率（生长季节4-10月）", "高", "若优良率下降→天气炒作→利多玉米；稳定→中性", "USDA NASS nass.usda.gov → Crop Progress", "[\"c\"]", "20:00"),
        ("USDA小麦生长优良率", "每周一(3月-6月)", "USDA每周发布美国冬小麦/春小麦生长优良率（冬麦返青-收获季3-6月）", "中", "若优良率下降→利多小麦；上升→利空", "USDA NASS nass.usda.gov → Crop Progress", "[\"wh\",\"pm\"]", "20:00"),
        ("巴西Conab农作物产量预估", "每月10-12日", "巴西国家商品供应公司发布甘蔗/大豆/玉米产量预估，影响白糖/大豆/玉米", "高", "若巴西甘蔗/大豆产量下调→利多白糖/豆粕/豆油；上调→利空", "巴西ConAB conab.gov.br → 农作物产量", "[\"sr\",\"m\",\"y\",\"a\",\"c\"]", "00:00"),
    };

    /// <summary>
    /// Default weight rows: event title, product id, direction, weight and note. EventTitle is
    /// meant to equal a Title in BuiltInRules, because the stored text is the only link between the
    /// two tables. In this list direction is 1 or -1 and weight runs from 0.15 to 1.0, both stored
    /// unchanged. As with BuiltInRules, the number passed to the constructor is only a capacity
    /// hint.
    /// </summary>
    private static readonly List<(string EventTitle, string ProductId, int Direction, double Weight, string Note)> DefaultWeights = new List<(string, string, int, double, string)>(102)
    {
        // === 宏观 ===
        ("美联储利率决议 (FOMC)", "*", -1, 0.4, "加息/偏鹰→利空商品；降息/偏鸽→利多（尤其贵金属/有色）"),
        ("中国 PMI (制造业)", "*", 1, 0.3, "PMI>50→利多黑色系/有色/能化"),
        ("中国 CPI", "*", 1, 0.25, "CPI回升→利多商品整体"),
        ("中国 PPI", "*", 1, 0.25, "PPI回升→利多工业品"),
        ("中国 GDP", "*", 1, 0.35, "GDP超预期→全面利多"),
        ("美国 PCE (个人消费支出)", "*", -1, 0.25, "PCE超预期→加息预期升温，利空"),
        ("美国 CPI", "*", -1, 0.3, "CPI超预期→利空黄金/铜"),
        ("美国 非农就业", "*", -1, 0.25, "非农超预期→利空贵金属"),
        // === 农产品 ===
        ("USDA 月度供需报告 (WASDE)", "m", -1, 1.0, "美豆单产/库存上调→利空豆粕"),
        ("USDA 月度供需报告 (WASDE)", "y", -1, 1.0, "美豆单产/库存上调→利空豆油"),
        ("USDA 月度供需报告 (WASDE)", "a", -1, 0.8, "影响大豆"),
        ("USDA 月度供需报告 (WASDE)", "c", -1, 1.0, "影响玉米"),
        ("USDA 月度供需报告 (WASDE)", "cf", -1, 1.0, "影响棉花"),
        ("NOPA 月度压榨报告", "m", 1, 0.7, "压榨量高于预期→利多豆粕"),
        ("NOPA 月度压榨报告", "y", -1, 0.7, "压榨量高于预期→利空豆油"),
        ("MPOB 月度供需报告", "p", -1, 1.0, "库存/产量上升→利空棕榈油"),
        ("巴西 Unica 双周报", "sr", -1, 0.8, "糖产量超预期→利空白糖"),
        // === 能源/化工 ===
        ("OPEC+ 月度会议", "sc", 1, 1.0, "减产→利多原油"),
        ("OPEC+ 月度会议", "lu", 1, 0.8, "减产→利多燃油"),
        ("OPEC+ 月度会议", "fu", 1, 0.8, "减产→利多燃油"),
        ("EIA 原油库存周报", "sc", -1, 0.9, "库存超预期上升→利空原油"),
        ("EIA 原油库存周报", "lu", -1, 0.7, "库存上升→利空燃油"),
        ("EIA 原油库存周报", "fu", -1, 0.7, "库存上升→利空燃油"),
        // === 黑色系 ===
        ("中国粗钢产量数据", "rb", -1, 0.8, "产量下降→利多螺纹"),
        ("中国粗钢产量数据", "hc", -1, 0.8, "产量下降→利多热卷"),
        ("中国粗钢产量数据", "i", 1, 0.6, "产量下降→利空铁矿（需求减少）"),
        ("中国房地产开发数据", "rb", 1, 0.9, "新开工好转→利多螺纹"),
        ("中国房地产开发数据", "hc", 1, 0.8, "新开工好转→利多热卷"),
        ("中国房地产开发数据", "fg", 1, 0.8, "新开工好转→利多玻璃"),
        ("Mysteel 钢材周度数据", "rb", -1, 0.8, "去库+表需回升→利多螺纹"),
        ("Mysteel 钢材周度数据", "hc", -1, 0.8, "去库+表需回升→利多热卷"),
        ("Mysteel 澳洲铁矿发货量", "i", -1, 0.7, "澳洲发货量下降→利多铁矿（供应收紧）"),
        ("Mysteel 巴西铁矿发货量", "i", -1, 0.5, "巴西发货量下降→利多铁矿（供应收紧）"),
        // === 有色金属 ===
        ("LME 有色金属库存周报", "cu", -1, 0.8, "库存下降→利多铜"),
        ("LME 有色金属库存周报", "al", -1, 0.8, "库存下降→利多铝"),
        ("LME 有色金属库存周报", "zn", -1, 0.8, "库存下降→利多锌"),
        ("美联储利率决议 (FOMC)", "au", -1, 1.0, "加息→利空黄金；降息→利多"),
        ("美联储利率决议 (FOMC)", "ag", -1, 1.0, "加息→利空白银；降息→利多"),
        ("美国 CPI", "au", -1, 0.9, "CPI超预期→利空黄金"),
        ("美国 CPI", "ag", -1, 0.8, "CPI超预期→利空白银"),
        ("美国 非农就业", "au", -1, 0.7, "非农超预期→利空黄金"),
        ("COMEX 黄金持仓报告 (COT)", "au", 1, 0.5, "投机净多增加→看多"),
        ("COMEX 白银持仓报告 (COT)", "ag", 1, 0.5, "投机净多增加→看多"),
        // === 畜牧 ===
        ("中国生猪存栏", "lh", -1, 1.0, "存栏下降→利多生猪"),
        ("中国能繁母猪存栏", "lh", -1, 1.0, "能繁母猪存栏下降→利多生猪"),
        // === 新能源 ===
        ("中国新能源汽车产销数据", "lc", 1, 0.8, "产销超预期→利多碳酸锂"),
        // === 国际宏观（失业金/ADP/ISM/零售/耐用品/房地产）===
        ("美国初请失业金人数", "*", 1, 0.15, "初请上升→利空美元/利多贵金属"),
        ("美国ADP就业人数 (小非农)", "*", -1, 0.2, "ADP超预期→非农预期升温→利空贵金属"),
        ("美国ISM制造业PMI", "*", 1, 0.25, "ISM>50且超预期→利多工业品"),
        ("美国ISM非制造业PMI", "*", 1, 0.2, "服务业PMI超预期→利多市场情绪"),
        ("美国零售销售月率", "*", 1, 0.2, "零售超预期→消费强劲→利多工业品"),
        ("美国耐用品订单月率", "*", 1, 0.2, "耐用品订单超预期→利多工业品需求预期"),
        ("美国新屋开工", "*", 1, 0.15, "新屋开工超预期→利多地产链商品"),
        ("美国营建许可", "*", 1, 0.15, "营建许可超预期→利多地产链商品"),
        ("欧央行利率决议", "au", 1, 0.5, "欧央行偏鹰→利空美元→利多黄金"),
        ("欧央行利率决议", "ag", 1, 0.5, "欧央行偏鹰→利空美元→利空白银"),
        ("欧央行利率决议", "cu", 1, 0.3, "欧央行偏鹰→利空美元→利多铜"),
        ("EIA天然气库存周报", "lpg", -1, 0.6, "库存上升→利空LPG"),
        ("EIA天然气库存周报", "pg", -1, 0.6, "库存上升→利空液化石油气"),
        ("贝克休斯石油钻井数", "sc", -1, 0.3, "钻井数上升→页岩油增产预期→利空原油"),
        ("贝克休斯石油钻井数", "lu", -1, 0.2, "钻井数上升→利空燃油"),
        ("贝克休斯石油钻井数", "fu", -1, 0.2, "钻井数上升→利空燃油"),
        // === 中国经济数据 ===
        ("中国社会融资规模", "*", 1, 0.3, "社融超预期→利多商品整体"),
        ("中国新增人民币贷款", "*", 1, 0.25, "新增贷款超预期→利多商品"),
        ("中国M2货币供应量", "*", 1, 0.2, "M2超预期→利多商品整体"),
        ("中国LPR (贷款市场报价利率)", "*", 1, 0.2, "LPR下调→利多商品(降融资成本)"),
        ("中国工业增加值", "*", 1, 0.25, "工业增加值超预期→利多黑色系/有色/化工"),
        ("中国社会消费品零售总额", "*", 1, 0.15, "社消回升→利多商品需求预期"),
        ("中国规模以上工业企业利润 (累计同比)", "*", 1, 0.2, "利润增速回升→利多商品需求预期"),
        ("中国规模以上工业企业利润 (单月同比)", "*", 1, 0.15, "单月利润波动更大，边际影响"),
        // === 农产品出口数据 ===
        ("USDA 玉米出口销售周报", "c", 1, 0.5, "出口销售大增→利多玉米"),
        ("USDA 大豆出口销售周报", "a", 1, 0.5, "出口销售大增→利多大豆"),
        ("USDA 豆粕出口销售周报", "m", 1, 0.4, "出口销售大增→利多豆粕"),
        ("USDA 豆油出口销售周报", "y", 1, 0.4, "出口销售大增→利多豆油"),
        ("USDA 小麦出口销售周报", "wh", 1, 0.5, "出口销售大增→利多小麦"),
        ("USDA 小麦出口销售周报", "pm", 1, 0.4, "出口销售大增→利多强麦"),
        ("USDA 棉花出口销售周报", "cf", 1, 0.5, "出口销售增长→利多棉花"),
        ("USDA 玉米出口检验周报", "c", 1, 0.3, "检验量增长→预示出口旺盛→利多玉米"),
        ("USDA 大豆出口检验周报", "a", 1, 0.3, "检验量增长→预示出口旺盛→利多大豆"),
        ("USDA 豆粕出口检验周报", "m", 1, 0.25, "检验量增长→利多豆粕"),
        ("USDA 豆油出口检验周报", "y", 1, 0.25, "检验量增长→利多豆油"),
        ("USDA 小麦出口检验周报", "wh", 1, 0.3, "检验量增长→利多小麦"),
        ("USDA 小麦出口检验周报", "pm", 1, 0.25, "检验量增长→利多强麦"),
        ("USDA 棉花出口检验周报", "cf", 1, 0.3, "检验量增长→利多棉花"),
        // === 农产品库存 ===
        ("中国大豆港口库存", "m", -1, 0.4, "港口库存去化→利多豆粕"),
        ("中国大豆港口库存", "y", -1, 0.4, "港口库存去化→利多豆油"),
        ("中国豆油商业库存", "m", -1, 0.3, "豆油库存下降→利多豆油"),
        ("中国豆油商业库存", "y", -1, 0.4, "豆油库存下降→利多豆油"),
        ("中国棕榈油商业库存", "p", -1, 0.4, "棕榈油库存下降→利多棕榈油"),
        // === 有色金属 ===
        ("达拉斯联储制造业活动指数", "cu", 1, 0.2, "指数回升→利多铜等有色"),
        // === 钢材 ===
        ("钢银电商全国城市库存", "rb", -1, 0.4, "库存下降→利多螺纹"),
        ("钢银电商全国城市库存", "hc", -1, 0.4, "库存下降→利多热卷"),
        // === 天气/生长季节 ===
        ("USDA大豆生长优良率", "m", -1, 0.8, "优良率下降→利多豆粕(天气升水)"),
        ("USDA大豆生长优良率", "y", -1, 0.8, "优良率下降→利多豆油"),
        ("USDA大豆生长优良率", "a", -1, 0.7, "优良率下降→利多大豆"),
        ("USDA大豆生长优良率", "b", -1, 0.6, "优良率下降→利多大豆"),
        ("USDA玉米生长优良率", "c", -1, 0.8, "优良率下降→利多玉米"),
        ("USDA小麦生长优良率", "wh", -1, 0.6, "优良率下降→利多小麦"),
        ("USDA小麦生长优良率", "pm", -1, 0.5, "优良率下降→利多强麦"),
        ("巴西Conab农作物产量预估", "sr", -1, 0.7, "巴西甘蔗产量下调→利空白糖"),
        ("巴西Conab农作物产量预估", "m", -1, 0.5, "巴西大豆产量下调→利多豆粕"),
        ("巴西Conab农作物产量预估", "y", -1, 0.5, "巴西大豆产量下调→利多豆油"),
    };
}
