namespace Futures.Core.Models;

/// <summary>
/// 手续费配置（product_params / contract_params 的 fee_type、fee_rate、fee_fixed、fee_min）。
/// fee_type: "fixed" 每手固定收 fee_fixed；"rate" 按合约价值 × fee_rate，不低于 fee_min；"none" 未配置手续费。
/// </summary>
public class FeeConfig
{
    public string FeeType { get; set; } = "none";
    public decimal FeeRate { get; set; }
    public decimal FeeFixed { get; set; }
    public decimal FeeMin { get; set; }

    /// <summary>无可用手续费配置（调用方回退到佣金率或免手续费）</summary>
    public bool IsNone => FeeType is not ("fixed" or "rate");

    /// <summary>每手手续费；contractValue = 价格 × 合约乘数</summary>
    public decimal CalculateFeePerLot(decimal contractValue) => FeeType switch
    {
        "fixed" => FeeFixed,
        "rate" => Math.Max(contractValue * FeeRate, FeeMin),
        _ => 0m,
    };
}
