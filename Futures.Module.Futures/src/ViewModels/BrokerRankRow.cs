/*
 * Holds one broker position ranking row and turns its signed Volume and VarVolume into the text,
 * colours and flags the view binds to. The fill ratios and ShortName are plain settable values
 * with no logic here.
 */
namespace Futures.Module.Futures.ViewModels;

/// <summary>
/// 席位持仓排名行
/// </summary>
public class BrokerRankRow
{
    public int RankNo { get; set; }

    public long Volume { get; set; }

    public long VarVolume { get; set; }

    /// <summary>
    /// Volume is signed: above zero counts as net long and below zero as net short, so magnitude
    /// and direction are read separately.
    /// </summary>
    public long VolumeAbs => Math.Abs(Volume);

    public bool IsNetLong => Volume > 0;

    public bool IsNetShort => Volume < 0;

    /// <summary>
    /// Positive Volume gives "#F44336", negative gives "#4CAF50", and exactly zero falls through to
    /// "#1976D2".
    /// </summary>
    public string VolumeBarColor
    {
        get
        {
            if (IsNetLong) return "#F44336";
            if (IsNetShort) return "#4CAF50";
            return "#1976D2";
        }
    }

    public string VolumeDisplay => VolumeAbs.ToString("N0");

    /// <summary>
    /// The section format "+0;-0;0" forces a sign with no thousands separator, e.g. 1200 gives
    /// "+1200" and -50 gives "-50", unlike VarVolumeDisplay below which gives "+1,200".
    /// </summary>
    public string VolumeToolTip => $"持仓量: {Volume:N0} | 增仓: {VarVolume:+0;-0;0}";

    public string VarVolumeDisplay
    {
        get
        {
            if (VarVolume > 0) return $"+{VarVolume:N0}";
            if (VarVolume < 0) return $"{VarVolume:N0}";
            return "0";
        }
    }

    public bool IsPositiveChange => VarVolume > 0;

    public bool IsNegativeChange => VarVolume < 0;

    public bool IsZeroChange => VarVolume == 0;

    public double VolumeFillRatio { get; set; }

    public double VarVolumeFillRatio { get; set; }

    /// <summary>
    /// Zero change is tested first, so a zero VarVolume gets "#999" rather than the negative
    /// colour.
    /// </summary>
    public string VarVolumeBarColor
    {
        get
        {
            if (IsZeroChange) return "#999";
            if (IsPositiveChange) return "#F44336";
            return "#4CAF50";
        }
    }

    public bool HasVarVolume => true;

    public string VarVolumeHorizontalAlignment => "Right";

    public double VarVolumeRightFillRatio { get; set; }

    public string ShortName { get; set; } = "";
}
