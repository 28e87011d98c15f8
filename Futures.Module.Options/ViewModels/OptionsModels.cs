using Prism.Mvvm;

namespace Futures.Module.Options.ViewModels;

/// <summary>
/// 期权单个行权价视图模型
/// </summary>
public class OptionsChainRow
{
    /// <summary>
    /// 认购（Call）最新价
    /// </summary>
    public decimal? CallLastPrice { get; set; }

    /// <summary>
    /// 认购（Call）买一价
    /// </summary>
    public decimal? CallBidPrice { get; set; }

    /// <summary>
    /// 认购（Call）卖一价
    /// </summary>
    public decimal? CallAskPrice { get; set; }

    /// <summary>
    /// 认购（Call）当日成交量
    /// </summary>
    public long CallVolume { get; set; }

    /// <summary>
    /// 认购（Call）持仓量
    /// </summary>
    public long CallOpenInterest { get; set; }

    /// <summary>
    /// 认购（Call）日间持仓变动 = 当日持仓量 − 上一交易日持仓量。
    /// 缺省为 0。
    /// </summary>
    public long CallDailyOiChange { get; set; }

    /// <summary>
    /// 认购（Call）隐含波动率（%）
    /// </summary>
    public decimal? CallIV { get; set; }

    /// <summary>
    /// 认购（Call）Delta
    /// </summary>
    public decimal? CallDelta { get; set; }

    /// <summary>
    /// 认购（Call）合约代码（内部标识，含月份后缀）
    /// </summary>
    public string CallSymbol { get; set; } = "";

    /// <summary>
    /// 认购（Call）合约显示代码（如 C10500，用于 UI 绑定）
    /// </summary>
    public string CallSymbolDisplay { get; set; } = "";

    /// <summary>
    /// 认购（Call）较昨日涨跌额（最新价 − 昨日收盘价，可为负）
    /// </summary>
    public decimal? CallChangeAmount { get; set; }

    /// <summary>
    /// 认购（Call）较昨日涨跌幅（%）
    /// </summary>
    public decimal? CallChangePercent { get; set; }

    /// <summary>
    /// 行权价（行的左右分界线）
    /// </summary>
    public decimal StrikePrice { get; set; }

    /// <summary>
    /// 认沽（Put）最新价
    /// </summary>
    public decimal? PutLastPrice { get; set; }

    /// <summary>
    /// 认沽（Put）买一价
    /// </summary>
    public decimal? PutBidPrice { get; set; }

    /// <summary>
    /// 认沽（Put）卖一价
    /// </summary>
    public decimal? PutAskPrice { get; set; }

    /// <summary>
    /// 认沽（Put）当日成交量
    /// </summary>
    public long PutVolume { get; set; }

    /// <summary>
    /// 认沽（Put）持仓量
    /// </summary>
    public long PutOpenInterest { get; set; }

    /// <summary>
    /// 认沽（Put）日间持仓变动（口径同 CallDailyOiChange）
    /// </summary>
    public long PutDailyOiChange { get; set; }

    /// <summary>
    /// 认沽（Put）隐含波动率（%）
    /// </summary>
    public decimal? PutIV { get; set; }

    /// <summary>
    /// 认沽（Put）Delta
    /// </summary>
    public decimal? PutDelta { get; set; }

    /// <summary>
    /// 认沽（Put）合约代码（内部标识，含月份后缀）
    /// </summary>
    public string PutSymbol { get; set; } = "";

    /// <summary>
    /// 认沽（Put）合约显示代码（如 P10500，用于 UI 绑定）
    /// </summary>
    public string PutSymbolDisplay { get; set; } = "";

    /// <summary>
    /// 认沽（Put）较昨日涨跌额（最新价 − 昨日收盘价，可为负）
    /// </summary>
    public decimal? PutChangeAmount { get; set; }

    /// <summary>
    /// 认沽（Put）较昨日涨跌幅（%）
    /// </summary>
    public decimal? PutChangePercent { get; set; }

    /// <summary>
    /// 是否平值（行权价最接近标的最新价）
    /// </summary>
    public bool IsAtm { get; set; }

    /// <summary>
    /// 行级 Tooltip，缺省为空。
    /// </summary>
    public string RowToolTip { get; set; } = "";
}

/// <summary>
/// 期权类型筛选项（用于 ComboBox 显示中文）
/// </summary>
public class OptionTypeFilterItem
{
    /// <summary>持久化值</summary>
    public string Value { get; set; } = "";

    /// <summary>显示名称（中文）</summary>
    public string Display { get; set; } = "";

    /// <summary>
    /// The ComboBox shows this when no template is set, so the display name appears instead of the
    /// type name.
    /// </summary>
    public override string ToString() => Display;
}

/// <summary>
/// 到期月份筛选项
/// </summary>
public class ExpiryMonthItem
{
    /// <summary>显示名称（中文/日期）</summary>
    public string Label { get; set; } = "";

    /// <summary>
    /// Returned so a ComboBox without a template lists the label.
    /// </summary>
    public override string ToString() => Label;
}
