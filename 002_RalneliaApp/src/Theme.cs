/*
 * Holds the active StudioScheme in static state, restores it from a one-line file of its Id, and
 * pushes its colors into the application's resource dictionary by key. Load must run after
 * Application.Current exists, because Apply does nothing without it. Select persists the choice,
 * swaps Current, reapplies, then raises Changed so listeners such as the title bar can repaint.
 * Only DynamicResource lookups follow a switch. The static brush properties build a fresh frozen
 * brush from Current on every read.
 */
namespace Ralnelia.App;

using System.IO;
using System.Windows;
using System.Windows.Media;

/// <summary>主题：一张色卡不够时随时可以加方案，频道一改就全量换肤。</summary>
public static class Theme
{
    private static string FilePath => Path.Combine(AppFlavor.DataDirectory, "appearance-scheme");

    /// <summary>
    /// Stays Night when the file is missing, unreadable or names an unknown Id.
    /// </summary>
    public static StudioScheme Current { get; private set; } = StudioScheme.Night;

    public static event Action? Changed;

    public static void Load()
    {
        try
        {
            // Trim drops a trailing newline or spaces. Exception types other than the two caught
            // below still propagate.
            if (File.Exists(FilePath) && StudioScheme.Find(File.ReadAllText(FilePath).Trim()) is { } s)
                Current = s;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // Runs even when nothing was loaded, so the resource keys exist for the default scheme.
        Apply();
    }

    public static void Select(StudioScheme scheme)
    {
        try
        {
            Directory.CreateDirectory(AppFlavor.DataDirectory);
            // The Id is written before the equality check, so reselecting the current scheme only
            // rewrites the file. A failed write is swallowed, and the switch still happens for
            // this session.
            File.WriteAllText(FilePath, scheme.Id);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        if (scheme == Current) return;
        Current = scheme;
        Apply();
        Changed?.Invoke();
    }

    /// <summary>
    /// Prepends '#' for ColorConverter. Unlike StudioScheme.Rgb, a malformed string throws here
    /// instead of becoming black.
    /// </summary>
    public static Color C(string hex) => (Color)ColorConverter.ConvertFromString("#" + hex);

    private static SolidColorBrush Frozen(string hex, byte alpha = 255)
    {
        var c = C(hex);
        var brush = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
        // A frozen brush is immutable, so it can be shared by many elements and across threads.
        brush.Freeze();
        return brush;
    }

    // ——硬编码的颜色（电平色）读这里
    public static Brush Red => Frozen(Current.IsDark ? "FF6B60" : "D93A30");
    /// <summary>
    /// The level colors use a lighter shade on dark schemes and a deeper one on light schemes.
    /// Because each read builds a new brush, a reference held across a switch keeps the old color.
    /// </summary>
    public static Brush Yellow => Frozen(Current.IsDark ? "FFB340" : "D98A00");
    public static Brush Green => Frozen(Current.IsDark ? "34C759" : "248A3D");

    // ——窗体自己补的几层底色，走跟随频道的语义键；把硬编码的颜色统一移到当前频道的配色里以后，文件名列表、
    // 详情面板这些地方就跟着换了，不必再各改各的代码。
    public static Brush Bg0 => Frozen(Current.Bg0);
    public static Brush Bg1 => Frozen(Current.Bg1);
    public static Brush Bg2 => Frozen(Current.Bg2);
    /// <summary>悬停态的落点。</summary>
    public static Brush Bg3 => Frozen(Current.Bg3);
    public static Brush LineBrush => Frozen(Current.Line);
    public static Brush Text => Frozen(Current.Text);
    public static Brush Text2 => Frozen(Current.Text2);
    public static Brush Text3 => Frozen(Current.Text3);
    public static Brush Accent => Frozen(Current.Accent);
    public static Brush OnAccent => Frozen(Current.On);
    public static Brush Hover => Frozen(Current.Bg3);
    public static Brush Tile => Frozen(Current.Bg2);

    private static void Apply()
    {
        var s = Current;
        var app = Application.Current;
        // With no running Application there is no resource dictionary to write, so nothing is
        // applied.
        if (app is null) return;
        app.ThemeMode = s.IsDark ? ThemeMode.Dark : ThemeMode.Light;

        var r = app.Resources;
        // W stores a frozen brush, optionally translucent. AW stores a bare Color for keys
        // consumed as Color rather than Brush.
        void W(string key, string hex, byte alpha = 255) => r[key] = Frozen(hex, alpha);
        void AW(string key, string hex) => r[key] = C(hex);

        // ——频道自己的语义色（窗体侧）
        W("Bg0", s.Bg0);
        W("Bg1", s.Bg1);
        W("Bg2", s.Bg2);
        W("Bg3", s.Bg3);
        W("LineBrush", s.Line);
        W("Text", s.Text);
        W("Text2", s.Text2);
        W("Text3", s.Text3);
        W("Accent", s.Accent);
        W("OnAccent", s.On);
        // 进度条/输入框的椭圆底：比整页再低一阶，凹进去。
        // 方案不给 Input 就按亮暗推一个，省得每个新方案都手配。
        W("InputBrush", s.InputHex);
        // 分段按钮选中态：抢眼在底之上（≠比底更深）。用色而非不透明度，才真灭得掉。
        W("SegmentOn", s.IsDark ? StudioScheme.Lighten(s.Bg3, 0.08) : "FFFFFF");
        // Alpha is out of 255: 153 is 60%, 128 about 50% and 89 about 35%.
        W("TableHeader", s.Bg3, 153);
        W("RowLine", s.Line, 128);
        W("RowHover", s.Bg3, 89);
        // 代码外的窗口（阶段编辑器）按这几个键取底色、细线和次要字色。
        W("Surface", s.Bg1);
        W("Hairline", s.Line);
        W("DepthMid", s.Text2);

        // ——系统强调色；AccentColorSet 那套明暗各 3 级一起补齐，否则 DynamicResource 解析不了图元的强调色配色表
        AW("SystemAccentColor", s.Accent);
        // All three light levels get the same 15% lighter accent, and all three dark levels the
        // same 15% darker one. For Night's FF7A3D those are FF8E5A and D96834.
        foreach (var k in new[] { "SystemAccentColorLight1", "SystemAccentColorLight2", "SystemAccentColorLight3" })
            AW(k, StudioScheme.Lighten(s.Accent, 0.15));
        foreach (var k in new[] { "SystemAccentColorDark1", "SystemAccentColorDark2", "SystemAccentColorDark3" })
            AW(k, StudioScheme.Darken(s.Accent, 0.15));
        W("AccentFillColorDefaultBrush", s.Accent);
        // 230 and 204 are 90% and 80% opacity of the accent, and 179 below is about 70%.
        W("AccentFillColorSecondaryBrush", s.Accent, 230);
        W("AccentFillColorTertiaryBrush", s.Accent, 204);
        W("TextOnAccentFillColorPrimaryBrush", s.On);
        W("TextOnAccentFillColorSecondaryBrush", s.On, 179);

        // ——图元扁平分层底
        W("ApplicationBackgroundBrush", s.Bg0);
        W("SolidBackgroundFillColorBaseBrush", s.Bg0);
        W("SolidBackgroundFillColorSecondaryBrush", s.Bg1);
        W("SolidBackgroundFillColorTertiaryBrush", s.Bg2);
        W("LayerFillColorDefaultBrush", s.Bg1);
        W("CardBackgroundFillColorDefaultBrush", s.Bg2);
        W("CardStrokeColorDefaultBrush", s.Line);
        W("TextFillColorPrimaryBrush", s.Text);
        W("TextFillColorSecondaryBrush", s.Text2);
        W("TextFillColorTertiaryBrush", s.Text3);
        W("TextFillColorDisabledBrush", s.Text3, 153);
        // 控件：非主要按钮底、输入框填充、输入框描边
        W("ControlFillColorDefaultBrush", s.Bg2);
        W("ControlFillColorSecondaryBrush", s.Bg3);
        W("ControlFillColorTertiaryBrush", s.Bg3, 204);
        // Uses the same derived well color as InputBrush, so schemes without Input still get a
        // recessed input fill.
        W("ControlFillColorInputActiveBrush", s.InputHex);
        W("ControlStrokeColorDefaultBrush", s.Line);
        W("ControlStrokeColorSecondaryBrush", s.Line);
        W("ControlElevationBorderBrush", s.Line);
        W("TextControlElevationBorderBrush", s.Line);
        W("TextControlElevationBorderFocusedBrush", s.Accent);
        // 弱填充（侧边栏悬停、填充态按钮悬停、ToolTip 底）
        W("SubtleFillColorSecondaryBrush", s.Bg3);
        W("SubtleFillColorTertiaryBrush", s.Bg3, 204);
        // 分割线、浮层
        W("DividerStrokeColorDefaultBrush", s.Line);
        W("SurfaceStrokeColorDefaultBrush", s.Line);
        W("FlyoutBackgroundBrush", s.Bg2);
        W("FlyoutBorderBrush", s.Line);
        // 列表选中（窗体上不再用焦点高亮：工具被激活不等于素材被选中）
        W("ListBoxItemSelectedBackgroundThemeBrush", s.Bg3);
        W("ListViewItemBackgroundSelected", s.Bg3);
        W("ListViewItemBackgroundSelectedPointerOver", s.Bg3);
        W("ListViewItemBackgroundPointerOver", s.Bg3, 170);
    }
}
