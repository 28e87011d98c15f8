namespace Futures.Core.Models;

/// <summary>
/// 用户录入的宏观数据（macro_user_entries）：前值 / 预测 / 实际
/// </summary>
public class UserMacroEntryRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public DateTime EventTime { get; set; }
    public string Importance { get; set; } = "中";
    public string? PreviousValue { get; set; }
    public string? ForecastValue { get; set; }
    public string? ActualValue { get; set; }
    /// <summary>实际值相对预测的超预期分（-3 ~ 3）</summary>
    public double? SurpriseScore { get; set; }
    /// <summary>相关品种；null 表示通用</summary>
    public HashSet<string>? RelevantProductIds { get; set; }
    public string SourceNote { get; set; } = "";
    public string Remark { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime ModifiedAt { get; set; } = DateTime.Now;
    public bool IsDeleted { get; set; }

    public bool HasActual => !string.IsNullOrWhiteSpace(ActualValue);
    public bool HasForecast => !string.IsNullOrWhiteSpace(ForecastValue);
    /// <summary>超预期分需要预测值与实际值</summary>
    public bool CanComputeSurprise => HasActual && HasForecast;
}
