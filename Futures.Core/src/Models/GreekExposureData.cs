namespace Futures.Core.Models;

/// <summary>
/// 合约月级别 Greek Exposure 数据
/// 包含 GEX / DEX / TEX / VEX 全量及按行权价聚合数据
/// </summary>
public class GreekExposureData
{
    /// <summary>期货合约代码</summary>
    public string ProductId { get; set; } = "";

    /// <summary>期货标的当前价格</summary>
    public decimal UnderlyingPrice { get; set; }

    /// <summary>快照时间</summary>
    public DateTime Timestamp { get; set; }

    /// <summary>主力合约月份</summary>
    public string? PrimaryContractMonth { get; set; }

    /// <summary>按行权价排列的 Greek Exposure 行数据</summary>
    public List<GreekExposureRow> Rows { get; set; } = [];

    /// <summary>GEX 按行权价分组后的正值区域</summary>
    public List<GreekZone> PositiveZones { get; set; } = [];

    /// <summary>GEX 按行权价分组后的负值区域</summary>
    public List<GreekZone> NegativeZones { get; set; } = [];

    /// <summary>Call GEX 合计 (Gamma Exposure * OI * Multiplier)</summary>
    public decimal TotalCallGEX => Rows.Sum(r => r.CallGEX);

    /// <summary>Put GEX 合计</summary>
    public decimal TotalPutGEX => Rows.Sum(r => r.PutGEX);

    /// <summary>净 GEX = Call GEX - Put GEX</summary>
    public decimal TotalNetGEX => Rows.Sum(r => r.NetGEX);

    /// <summary>Call DEX 合计 (Delta Exposure * OI * Multiplier)</summary>
    public decimal TotalCallDEX => Rows.Sum(r => r.CallDEX);

    /// <summary>Put DEX 合计</summary>
    public decimal TotalPutDEX => Rows.Sum(r => r.PutDEX);

    /// <summary>净 DEX</summary>
    public decimal TotalNetDEX => Rows.Sum(r => r.NetDEX);

    /// <summary>Call TEX 合计 (Theta Exposure * OI * Multiplier)</summary>
    public decimal TotalCallTEX => Rows.Sum(r => r.CallTEX);

    /// <summary>Put TEX 合计</summary>
    public decimal TotalPutTEX => Rows.Sum(r => r.PutTEX);

    /// <summary>净 TEX</summary>
    public decimal TotalNetTEX => Rows.Sum(r => r.NetTEX);

    /// <summary>Call VEX 合计 (Vega Exposure * OI * Multiplier)</summary>
    public decimal TotalCallVEX => Rows.Sum(r => r.CallVEX);

    /// <summary>Put VEX 合计</summary>
    public decimal TotalPutVEX => Rows.Sum(r => r.PutVEX);

    /// <summary>净 VEX</summary>
    public decimal TotalNetVEX => Rows.Sum(r => r.NetVEX);

    /// <summary>Call 合约 Delta 合计</summary>
    public decimal TotalCallDelta => Rows.Sum(r => r.CallDelta);

    /// <summary>Put 合约 Delta 合计</summary>
    public decimal TotalPutDelta => Rows.Sum(r => r.PutDelta);

    /// <summary>净 Delta</summary>
    public decimal TotalNetDelta => TotalCallDelta - TotalPutDelta;

    /// <summary>Call 未平仓合约量合计</summary>
    public long TotalCallOI => Rows.Sum(r => r.CallOI);

    /// <summary>Put 未平仓合约量合计</summary>
    public long TotalPutOI => Rows.Sum(r => r.PutOI);
}

/// <summary>
/// 按行权价聚合的 Greek Exposure 行
/// </summary>
public class GreekExposureRow
{
    /// <summary>行权价</summary>
    public decimal StrikePrice { get; set; }

    /// <summary>Call 合约 Gamma</summary>
    public decimal CallGamma { get; set; }

    /// <summary>Call 合约 Delta</summary>
    public decimal CallDelta { get; set; }

    /// <summary>Call 合约 Theta</summary>
    public decimal CallTheta { get; set; }

    /// <summary>Call 合约 Vega</summary>
    public decimal CallVega { get; set; }

    /// <summary>Call 合约 Rho</summary>
    public decimal CallRho { get; set; }

    /// <summary>Call 合约持仓量</summary>
    public long CallOI { get; set; }

    /// <summary>Call 合约乘数</summary>
    public int CallMultiplier { get; set; }

    /// <summary>Call 合约数</summary>
    public int CallCount { get; set; }

    /// <summary>Put 合约 Gamma</summary>
    public decimal PutGamma { get; set; }

    /// <summary>Put 合约 Delta</summary>
    public decimal PutDelta { get; set; }

    /// <summary>Put 合约 Theta</summary>
    public decimal PutTheta { get; set; }

    /// <summary>Put 合约 Vega</summary>
    public decimal PutVega { get; set; }

    /// <summary>Put 合约 Rho</summary>
    public decimal PutRho { get; set; }

    /// <summary>Put 合约持仓量</summary>
    public long PutOI { get; set; }

    /// <summary>Put 合约乘数</summary>
    public int PutMultiplier { get; set; }

    /// <summary>Put 合约数</summary>
    public int PutCount { get; set; }

    /// <summary>净 Delta = Call Delta - Put Delta</summary>
    public decimal NetDelta => CallDelta - PutDelta;

    /// <summary>净 Gamma = Call Gamma + Put Gamma</summary>
    public decimal NetGamma => CallGamma + PutGamma;

    /// <summary>净 Theta = Call Theta + Put Theta (通常为负)</summary>
    public decimal NetTheta => CallTheta + PutTheta;

    /// <summary>净 Vega = Call Vega + Put Vega (通常为正)</summary>
    public decimal NetVega => CallVega + PutVega;

    /// <summary>净 Rho = Call Rho - Put Rho</summary>
    public decimal NetRho => CallRho - PutRho;

    /// <summary>Call GEX = Call Gamma * OI * Multiplier</summary>
    public decimal CallGEX => CallGamma * CallOI * CallMultiplier;

    /// <summary>Put GEX = Put Gamma * OI * Multiplier</summary>
    public decimal PutGEX => PutGamma * PutOI * PutMultiplier;

    /// <summary>Net GEX = Call GEX - Put GEX</summary>
    public decimal NetGEX => CallGEX - PutGEX;

    /// <summary>Call DEX = Call Delta * OI * Multiplier</summary>
    public decimal CallDEX => CallDelta * CallOI * CallMultiplier;

    /// <summary>Put DEX = Put Delta * OI * Multiplier</summary>
    public decimal PutDEX => PutDelta * PutOI * PutMultiplier;

    /// <summary>Net DEX = Call DEX - Put DEX</summary>
    public decimal NetDEX => CallDEX - PutDEX;

    /// <summary>Call TEX = Call Theta * OI * Multiplier</summary>
    public decimal CallTEX => CallTheta * CallOI * CallMultiplier;

    /// <summary>Put TEX = Put Theta * OI * Multiplier</summary>
    public decimal PutTEX => PutTheta * PutOI * PutMultiplier;

    /// <summary>Net TEX = Call TEX + Put TEX</summary>
    public decimal NetTEX => CallTEX + PutTEX;

    /// <summary>Call VEX = Call Vega * OI * Multiplier</summary>
    public decimal CallVEX => CallVega * CallOI * CallMultiplier;

    /// <summary>Put VEX = Put Vega * OI * Multiplier</summary>
    public decimal PutVEX => PutVega * PutOI * PutMultiplier;

    /// <summary>Net VEX = Call VEX + Put VEX</summary>
    public decimal NetVEX => CallVEX + PutVEX;

    /// <summary>Total OI at this strike (Call + Put)</summary>
    public long TotalOI => CallOI + PutOI;
}

/// <summary>
/// Greek 指标正负区域
/// 按行权价分组后的 GEX 聚合区域
/// </summary>
public class GreekZone
{
    /// <summary>区域覆盖的行权价范围描述</summary>
    public string Description { get; set; } = "";

    /// <summary>区域内行权价</summary>
    public decimal StrikePrice { get; set; }

    /// <summary>区域净 GEX</summary>
    public decimal NetExposure { get; set; }

    /// <summary>区域合计该 Greek 的值</summary>
    public decimal TotalGreek { get; set; }

    /// <summary>区域持仓量之和</summary>
    public long TotalOI { get; set; }

    /// <summary>是否为正区</summary>
    public bool IsPositive => NetExposure > 0;

    /// <summary>区域标签: "正区" 或 "负区"</summary>
    public string Label => IsPositive ? "正区" : "负区";
}
