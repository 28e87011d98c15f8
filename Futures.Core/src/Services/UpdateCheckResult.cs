/*
 * Plain data holders for an update-check outcome and download progress, with no logic. Every
 * string property starts empty rather than null.
 */
namespace Futures.Core.Services;

public class UpdateCheckResult
{
    public bool HasUpdate { get; set; }
    public string LatestVersion { get; set; } = "";
    public string ReleaseNotes { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

public class UpdateProgress
{
    public string Stage { get; set; } = "";
    public double Percent { get; set; }
    public long DownloadedBytes { get; set; }
    public long TotalBytes { get; set; }
}
