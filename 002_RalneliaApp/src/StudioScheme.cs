/*
 * Defines a fixed set of color schemes as records of six-digit hex strings with no leading '#',
 * plus small color math on those strings. All holds the eight built-in schemes, and Find looks one
 * up by Id. Derived colors are recomputed on every read by converting the stored hex to fractions
 * with Rgb and back with Hex. DeckIsDark holds when GraphiteDeck is set or the Shell color's
 * luminance is at most 0.55; Chrome's Shell 1E5C58 scores about 0.29, so it counts as dark.
 */
using System.Windows;

namespace Ralnelia.App;

/// <summary>配色方案。一张张实打实的色卡。</summary>
public sealed record StudioScheme(
    string Id, string Name, bool IsDark,
    string Bg0, string Bg1, string Bg2, string Bg3, string Line,
    string Text, string Text2, string Text3,
    string Accent, string On, string Shell, string Label, string Ink, string Well, string Stripe,
    string? Input = null,
    // 石墨控制台：铭牌/指示灯永远暗底，不看主题的亮暗
    bool GraphiteDeck = false)
{
    // ——夜色 Night：石墨 × 录音红灯，界面唯一暖色出自灯泡 · 默认
    public static readonly StudioScheme Night = new(
        "night", "夜录棚", true,
        Bg0: "202024", Bg1: "29292E", Bg2: "34343A", Bg3: "414148", Line: "4B4B53", Text: "F4F1EB", Text2: "C2BFB8", Text3: "B3B0B8",
        Accent: "FF7A3D", On: "FFFFFF", Shell: "2C2C31", Label: "F1E6CF", Ink: "2B2420", Well: "18181B", Stripe: "FF7A3D",
        Input: "18181B",
        GraphiteDeck: true);

    // ——昼录棚 Day：胶片包装白 × 柑橘橙胶条，内嵌窗里的纸色铭牌
    public static readonly StudioScheme Day = new(
        "day", "昼录棚", false,
        Bg0: "F4F1EB", Bg1: "EAE6DE", Bg2: "FFFFFF", Bg3: "E2DDD3", Line: "D6D0C4", Text: "2B2420", Text2: "5E574F", Text3: "645D55",
        Accent: "E8601C", On: "FFFFFF", Shell: "3A3631", Label: "FBF6EA", Ink: "2B2420", Well: "18181B", Stripe: "E8601C",
        // 比背景低一阶：进度条也是凹陷，压在 Bg1 上要靠白边才看得出
        Input: "E9E4DA",
        GraphiteDeck: true);

    // ——蒂芙尼 Tiffany：雪白与宝蓝上一抹青盒绿，深绿按钮白字
    public static readonly StudioScheme Chrome = new(
        "chrome", "蒂芙尼", false,
        Bg0: "E9F1F6", Bg1: "DDE9F0", Bg2: "FFFFFF", Bg3: "D1E1EA", Line: "BFD3DE", Text: "12303A", Text2: "2F4D59", Text3: "4B6570",
        Accent: "1F7F79", On: "FFFFFF", Shell: "1E5C58", Label: "81CAC4", Ink: "12303A", Well: "0E2422", Stripe: "FFFFFF");

    // ——波尔多 Bordeaux：深酒红底，浅珊瑚强调，按钮深酒红字
    public static readonly StudioScheme Sea = new(
        "sea", "波尔多", true,
        Bg0: "2A0006", Bg1: "3A0108", Bg2: "4A010A", Bg3: "5C0A14", Line: "6E1A24", Text: "FCEFE8", Text2: "EBCFC6", Text3: "CDA9A0",
        Accent: "F7867A", On: "2A0006", Shell: "4A010A", Label: "FCEFE8", Ink: "4A010A", Well: "160003", Stripe: "4A010A");

    // ——马尔斯 Mars：月白绿白间行，深墨绿字，点翠按钮白字
    public static readonly StudioScheme Lotus = new(
        "lotus", "马尔斯", false,
        Bg0: "F3F9F1", Bg1: "E6F1E3", Bg2: "FFFFFF", Bg3: "D9E9D5", Line: "C4DABF", Text: "0F2A26", Text2: "2E4A44", Text3: "48625C",
        Accent: "007F80", On: "FFFFFF", Shell: "008C8D", Label: "F3F9F1", Ink: "0F2A26", Well: "0B1F1C", Stripe: "008C8D");

    // ——克莱因 Klein：冰蓝底托克莱因蓝，克莱因蓝按钮白字
    public static readonly StudioScheme Royal = new(
        "royal", "克莱因", false,
        Bg0: "E3F9FD", Bg1: "D3EFF6", Bg2: "FFFFFF", Bg3: "C6E6EF", Line: "B2D6E2", Text: "0B1F4D", Text2: "2C3F6E", Text3: "4A5A82",
        Accent: "0B3289", On: "FFFFFF", Shell: "0B3289", Label: "FFFFFF", Ink: "0B1F4D", Well: "0A0F24", Stripe: "0B3289");

    // ——霓虹灯 Neon：深紫夜底，玫红强调，霓虹青条纹
    public static readonly StudioScheme Neon = new(
        "neon", "霓虹灯", true,
        Bg0: "0D0B1A", Bg1: "15122A", Bg2: "1D1936", Bg3: "282245", Line: "352D58", Text: "EDEBFA", Text2: "B9B4D8", Text3: "948DBE",
        Accent: "FF2E88", On: "0D0B1A", Shell: "1E1838", Label: "DFFBFF", Ink: "0D0B1A", Well: "07060E", Stripe: "00F0FF");

    // ——柔和桃 Sakura：奶白与奶粉，深海蓝强调，粉桃铭牌
    public static readonly StudioScheme Sakura = new(
        "sakura", "柔和桃", false,
        Bg0: "FFF3EC", Bg1: "FCE7DB", Bg2: "FFFFFF", Bg3: "F7DCCB", Line: "EFCDB8", Text: "172937", Text2: "3A4C5C", Text3: "56646F",
        Accent: "172937", On: "FFFFFF", Shell: "172937", Label: "FEBF9C", Ink: "172937", Well: "0E1A24", Stripe: "DEE2BA");

    /// <summary>
    /// Night comes first here and is also the default that Theme starts from.
    /// </summary>
    public static readonly IReadOnlyList<StudioScheme> All = new[] { Night, Day, Chrome, Sea, Lotus, Royal, Neon, Sakura };
    /// <summary>
    /// Compares Id with ordinal, case-sensitive equality and returns the first hit, so an unknown
    /// or differently cased id gives null.
    /// </summary>
    public static StudioScheme? Find(string id) => All.FirstOrDefault(s => s.Id == id);

    /// <summary>没有专门牌位颜色的地方走这条推导：比台面暗一格。</summary>
    public string InputHex => Input ?? Darken(Bg0, IsDark ? 0.25 : 0.045);

    /// <summary>指示灯与铭牌是否永远走暗氛围：本来就暗，或者石墨控制台。</summary>
    public bool DeckIsDark => GraphiteDeck || Luminance(Shell) <= 0.55;

    // ——色彩运算：AccentColorSet 那一整套由一个强调色推导，方案里没必要逐个手写
    public static (double R, double G, double B) Rgb(string hex)
    {
        // A string that does not parse as hexadecimal falls back to 0, which is black. Only the
        // low 24 bits are read, with red taken from bits 16 to 23.
        var rg = uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0;
        return ((rg >> 16 & 255) / 255.0, (rg >> 8 & 255) / 255.0, (rg & 255) / 255.0);
    }
    public static string Hex((double R, double G, double B) c)
    {
        // Clamps each channel to 0..1, scales it to 255 and rounds halves away from zero, then
        // writes two uppercase hex digits per channel with no '#'.
        static int N(double x) => (int)Math.Round(Math.Clamp(x, 0, 1) * 255, MidpointRounding.AwayFromZero);
        return $"{N(c.R):X2}{N(c.G):X2}{N(c.B):X2}";
    }
    /// <summary>
    /// Scales each channel toward 0 by the fraction amount. Chrome's Bg0 E9F1F6 darkened by 0.045
    /// turns 233 into 222.515, which rounds to 223 (DF), and yields DFE6EB overall, which is its
    /// InputHex because it sets no Input.
    /// </summary>
    public static string Darken(string hex, double amount) => Hex((Rgb(hex).R * (1 - amount), Rgb(hex).G * (1 - amount), Rgb(hex).B * (1 - amount)));
    /// <summary>
    /// Moves each channel toward 1 by amount. FF7A3D lightened by 0.15 keeps FF, turns 122 into
    /// 122+133*0.15=141.95 (8E) and 61 into 90.1 (5A), giving FF8E5A.
    /// </summary>
    public static string Lighten(string hex, double amount) => Hex((Rgb(hex).R + (1 - Rgb(hex).R) * amount, Rgb(hex).G + (1 - Rgb(hex).G) * amount, Rgb(hex).B + (1 - Rgb(hex).B) * amount));
    /// <summary>BT.601 亮度，0~1。</summary>
    public static double Luminance(string hex) { var (r, g, b) = Rgb(hex); return 0.299 * r + 0.587 * g + 0.114 * b; }
}
