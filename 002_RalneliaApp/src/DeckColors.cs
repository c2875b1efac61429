/*
 * Supplies the colors and brushes the hardware-style deck is painted with. Most members are
 * properties recomputed on every read from Theme.Current, so a repaint after a theme change picks
 * up the new scheme. The LED colors, the counter label and the font are set once. When the
 * scheme's GraphiteDeck flag is set, each themed member returns a fixed hex. Otherwise it derives
 * a shade by darkening or lightening the shell color, and text colors flip to dark ink when the
 * body is light. All key-cap shades come from one computed top color, so they shift together.
 */
using System;
using System.Windows.Media;
namespace Ralnelia.App;

/// <summary>
/// 敲击模式设备配色 —— 板体/按键的材质色。从当前主题取色(<see cref="Theme.Current"/>):机身随
/// 应用壳,按键按 <see cref="StudioScheme.IsDark"/> 决定是深是浅。拟物灯板是恒定硬件、不走 DynamicResource,
/// 所以主题变了由 <see cref="KeyboardDeckView.RepaintDeck"/> 重画一次。
/// 用调色板而不用渐变刷字面量:渐变斜率、描边、角色色(灯/VFD/暖白粉牌)都来自设计稿,保留。
/// </summary>
internal static class DeckColors
{
    /// <summary>
    /// The leading "#" is added here, so callers pass bare hex digits; a malformed string makes
    /// ConvertFromString throw.
    /// </summary>
    public static Color C(string hex) => (Color)ColorConverter.ConvertFromString("#" + hex);
    public static SolidColorBrush B(string hex, double opacity = 1)
    {
        var b = new SolidColorBrush(C(hex)) { Opacity = opacity };
        // Each call returns a new frozen brush, which is immutable and can be shared across
        // threads.
        b.Freeze();
        return b;
    }

    /// <summary>当前设计方案 = <see cref="Theme.Current"/>(Teenage Engineering · Deck 或 Ghost)。</summary>
    private static StudioScheme S => Theme.Current;

    /// <summary>墨键冷灰方案(Graphite):固定中性灰,忽略应用壳色与主题。其余方案 = 应用壳。</summary>
    private static bool Graphite => S.GraphiteDeck;
    private static string Shell => S.Shell;                                    // 应用壳底色
    /// <summary>
    /// D and L are always relative to the current shell color, so every derived shade moves with
    /// the app shell.
    /// </summary>
    private static Color D(double amount) => C(StudioScheme.Darken(Shell, amount));    // 在壳色上变深
    private static Color L(double amount) => C(StudioScheme.Lighten(Shell, amount));
    /// <summary>机身是否浅色(浅色壳的 Ghost):此时凹陷的深色控件(按键缝/屏/格子)要把刻度与标签翻成深色,
    /// 否则深壳上挖出的深凹槽融成一片。Graphite 固定深灰机身,仍走深色笔画。</summary>
    private static bool LightBody => !Graphite && StudioScheme.Luminance(Shell) > 0.55;

    // —— 板体:机身随应用壳(深壳→深面板,浅壳→浅面板);Graphite 恒定冷灰 ——
    public static Color BodyTop => Graphite ? C("4A4946") : C(Shell);
    public static Color BodyBottom => Graphite ? C("2E2D2B") : D(0.3);
    public static Color Rim => Graphite ? C("6A6965") : L(0.25);                 // 机身边框高光
    // —— 凹陷控件(网格格子/按计数凹槽/LCD/旋钮圆台):深壳上更深、浅壳上不同向下压轻,与机身同族 ——
    public static Color Well => Graphite ? C("171716") : D(0.55);
    public static Color WellRim => Graphite ? C("2A2928") : D(0.75);

    // —— 文字阶层(随机身):深机身→浅字,浅机身(Ghost)→深字,保证读得清 ——
    public static Color Text => LightBody ? C("2E2B28") : C("F1EFE8");                     // 主文字:UI/数值
    public static Color TextSecondary => LightBody ? C("3A3937") : C("9A9993");            // 次级:分区名/键名
    public static Color Print => LightBody ? C("4A4946") : C("9A9993");                    // 刻印
    public static readonly Color CounterLabel = C("A8A29A");                    // ×N 徽章(深底粉色点之外的标签,恒定)
    /// <summary>
    /// These LED colors are readonly fields evaluated once at type initialization, so they ignore
    /// theme changes.
    /// </summary>
    public static readonly Color LedUnlit = C("8A3028");
    public static readonly Color LedOn = C("FF4A42");
    public static readonly Color LedOff = C("3A2726");
    /// <summary>
    /// The family string is a fallback list, so a missing font falls through to the next name.
    /// </summary>
    public static FontFamily Mono { get; } = new("Cascadia Mono, Consolas, Microsoft YaHei UI");
    public static Color Counter => Graphite ? C("050505") : D(0.88);
    // 强调色与机身亮度接近(Ghost 浅机身用 navy → 融进机身成"湿脚印")→ 落回高对比主字色;深机身保留强调色
    public static Color Link => Graphite || Math.Abs(StudioScheme.Luminance(S.Accent) - StudioScheme.Luminance(Shell)) >= 0.3
        ? C(S.Accent) : Text;

    // —— 屏幕/玻璃:玻璃要压在机身上才会"亮盖"(研磨金属反射亮边),比机身更亮(Ghost 浅壳则压暗)——
    public static Color Grill => Graphite ? C("222220") : (StudioScheme.Luminance(Shell) > 0.3 ? D(0.45) : L(0.15));

    public static Color GlassTop => Graphite ? C("7A6250") : L(0.2);               // LCD 玻璃暖反射渐变
    public static Color GlassBottom => Graphite ? C("4A3C30") : D(0.6);

    // —— 硬件键键帽:键帽贴身子但比身子更亮一点,让按键从机身里"浮起来",而不是融成一个格子 ——
    // Graphite 用设计稿固定色;主题方案压在"比机身亮"的台阶上:壳极深时先把键帽抬到壳之上,
    // 再逐步提亮,直到与参照色的亮度差 ≥0.2
    private static string KeyTopHex
    {
        get
        {
            if (Graphite) return "43423F";
            // capTop is only the reference the key cap must stand apart from: dark schemes darken
            // Bg0 by 0.30, and light schemes darken Bg3 by 0.10.
            var capTop = S.IsDark ? StudioScheme.Darken(S.Bg0, 0.30) : StudioScheme.Darken(S.Bg3, 0.10);
            // Very dark shells (luminance below 0.2) start with the cap lightened by 0.18, so it
            // sits above the body instead of sinking into it.
            var keyTop = StudioScheme.Luminance(Shell) < 0.2 ? StudioScheme.Lighten(Shell, 0.18) : Shell;
            // Each pass adds 0.04 to the lightening, so the first pass uses 0.22 even when the
            // shell started unlightened. The loop stops once the luminance gap reaches 0.2 or k is
            // no longer below 0.6. The last possible pass runs at 0.58 and yields about 0.62.
            for (double k = 0.18; Math.Abs(StudioScheme.Luminance(keyTop) - StudioScheme.Luminance(capTop)) < 0.2 && k < 0.6;)
            {
                k += 0.04;
                keyTop = StudioScheme.Lighten(Shell, k);
            }
            return keyTop;
        }
    }
    public static Color KeySlot => Graphite ? C("050505") : D(0.85);              // 按键凹槽(键帽嵌入面板的沟)
    public static Color KeyTop => C(KeyTopHex);                                   // 键帽顶
    /// <summary>
    /// The front, highlight and pressed shades are offsets of KeyTopHex, so changing the cap search
    /// changes all three.
    /// </summary>
    public static Color KeyFront => Graphite ? C("2C2B29") : C(StudioScheme.Darken(KeyTopHex, 0.45));          // 键帽侧/底:沿渐变压暗,读出斜面体积
    public static Color KeyHighlight => Graphite ? C("5E5C58") : C(StudioScheme.Lighten(KeyTopHex, 0.30));     // 顶沿受光
    public static Color KeyPressed => Graphite ? C("383735") : C(StudioScheme.Darken(KeyTopHex, 0.08));        // 按压:只顶面微沉

    // —— 件壳(遥控⇄令的本体):机身随应用壳(深壳→深件壳,浅壳→浅件壳),与遥控同一张脸,更亮一点浮起 ——
    public static Color ShellTop => Graphite ? C("3A3937") : L(0.06);
    public static Color ShellBottom => Graphite ? C("222220") : D(0.25);
    public static Color ShellRim => Graphite ? C("3E3D3A") : L(0.30);
    public static Color ShellGrip => Graphite ? C("1C1C1A") : D(0.35);
    public static Color ShellBase => Graphite ? C("1C1C1A") : D(0.2);
    public static Color ShellHole => Graphite ? C("050505") : D(0.85);             // 扩声孔、按键槽

    // —— 纸牌(磁带条):暖奶油渐变 + 深墨字,取自方案的标签色与墨色 ——
    public static Color PaperTop => Graphite ? C("FBF9F3") : C(S.Label);
    public static Color PaperBottom => Graphite ? C("EFEBE1") : C(StudioScheme.Darken(S.Label, 0.05));
    public static Color Ink => Graphite ? C("1E1F1C") : C(S.Ink);
    /// <summary>牌面的次要墨:主墨色的淡化版。</summary>
    public static Brush Ink2 => Graphite ? B("5F5E5A", 1) : B(S.Ink, 0.7);
}
