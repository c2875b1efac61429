/*
 * Defines a colour-palette entry and a fixed list of presets that callers look up by id.
 */
namespace Ralnelia.Core.Model;

/// <summary>
/// One entry of the shared colour palette.
/// </summary>
public sealed record ColorPreset(string Id, string Name, string Accent, string? Secondary = null, string? Tertiary = null);

/// <summary>
/// The shared palette.
/// </summary>
public static class ColorPresets
{
    /// <summary>
    /// Entries given with fewer colours leave Secondary and Tertiary null.
    /// </summary>
    public static readonly IReadOnlyList<ColorPreset> All =
    [
        new("classic", "磁带橙", "FF7A3D"),
        new("chrome", "蒂芙尼", "81CAC4", "1F7F79"),
        new("sage", "波尔多", "4A010A", "FCEFE8"),
        new("lotus", "马尔斯", "008C8D", "F3F9F1"),
        new("peach", "柔和桃", "FEBF9C", "DEE2BA", "172937"),
        new("royal", "克莱因", "0B3289", "E3F9FD"),
    ];

    /// <summary>
    /// Returns null for a null id or an unmatched one; ids match by exact, case-sensitive
    /// comparison, and the first match wins.
    /// </summary>
    public static ColorPreset? Find(string? id) => id == null ? null : All.FirstOrDefault(p => p.Id == id);
}
