/*
 * Holds one broker's position-ranking entry for display. The rank, name, signed volume, change and
 * fill ratios are set by the caller. The sign of each value drives flags, hex colours and
 * formatted text that a view can bind to.
 */
namespace Futures.Desktop.ViewModels;

/// <summary>
/// 席位排名详情行 ViewModel
/// </summary>
public class BrokerRankRow
{
    public int RankNo { get; set; }
    public string ShortName { get; set; } = "";
    public long Volume { get; set; }
    public long VarVolume { get; set; }

    /// <summary>
    /// Volume is signed, so bar length uses its magnitude while the sign separately chooses the
    /// colour.
    /// </summary>
    public long VolumeAbs => Math.Abs(Volume);
    public bool IsNetLong => Volume > 0;
    public bool IsNetShort => Volume < 0;
    /// <summary>
    /// A positive volume is red, a negative one is green and zero is blue.
    /// </summary>
    public string VolumeBarColor => IsNetLong ? "#F44336" : IsNetShort ? "#4CAF50" : "#1976D2";
    public string VolumeDisplay => VolumeAbs.ToString("N0");

    /// <summary>
    /// N0 keeps the minus sign, so only positives get an explicit "+". For example, 1500 becomes
    /// "+1,500", -1500 becomes "-1,500" and zero becomes "0".
    /// </summary>
    public string VarVolumeDisplay => VarVolume > 0 ? $"+{VarVolume:N0}" : VarVolume < 0 ? $"{VarVolume:N0}" : "0";
    public bool IsPositiveChange => VarVolume > 0;
    public bool IsNegativeChange => VarVolume < 0;
    public bool IsZeroChange => VarVolume == 0;

    /// <summary>成交量条形图宽度比例</summary>
    public double VolumeFillRatio { get; set; }
    /// <summary>变化量条形图宽度比例</summary>
    public double VarVolumeFillRatio { get; set; }
    /// <summary>
    /// This follows the same red/green sign rule as the volume bar, but zero falls back to grey.
    /// </summary>
    public string VarVolumeBarColor => IsPositiveChange ? "#F44336" : IsNegativeChange ? "#4CAF50" : "#999";
    public bool HasVarVolume => true;
    public string VarVolumeHorizontalAlignment => "Right";
    /// <summary>变化量右对齐条形图宽度比例</summary>
    public double VarVolumeRightFillRatio { get; set; }
}
