/*
 * Describes one downloadable module entry in a manifest.
 */
namespace Futures.Core.Data;

public class ModuleManifestItem
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public string Version { get; set; } = "";
    public long SizeBytes { get; set; }
    public string Url { get; set; } = "";
    /// <summary>
    /// Defaults to the core-features group when none is given.
    /// </summary>
    public string Group { get; set; } = "核心功能";
}
