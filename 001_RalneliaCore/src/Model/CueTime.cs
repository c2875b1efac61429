/*
 * Converts duration text to a count of seconds and back. Parse accepts colon-separated or
 * Chinese-marked minutes and seconds. Format gives the zero-padded clock form, and Total gives the
 * prime-mark form used for sums.
 */
using System.Globalization;

namespace Ralnelia.Core.Model;

/// <summary>时长文本的解析与写法：分:秒 或 时:分:秒，以秒计。</summary>
public static class CueTime
{
    /// <summary>中文的"分""秒"、全角冒号、撇号和点都当作冒号。然后按段数来读：
    /// • 一段是分和秒连着写（130 读作 1:30） <br/>
    /// • 两段是分:秒，三段是时:分:秒，其中分和秒要小于 60 <br/>
    /// • 段数不是 1～3，或者有一段不全是数字，就返回 null。
    /// </summary>
    public static int? Parse(string text)
    {
        // After trimming, 分 becomes a separator and 秒 is dropped, so "1分30秒" and "1'30" both
        // become "1:30".
        var s = text.Trim()
            .Replace("分", ":").Replace("秒", "")   // 中文写法：1:30 / 1分30 / 1分30秒
            .Replace("：", ":").Replace("'", ":").Replace(".", ":");
        if (s.Length == 0) return null;
        var parts = s.Split(':');
        var digits = new int[parts.Length];
        // NumberStyles.None admits digits only, so a sign or an empty part, as in "1::30", makes
        // the result null.
        for (var i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out digits[i]))
                return null;
        // A single part splits at the hundreds: 130 gives 1*60+30 = 90.
        return digits.Length switch
        {
            1 => digits[0] / 100 * 60 + digits[0] % 100,
            2 => digits[1] < 60 ? digits[0] * 60 + digits[1] : null,
            3 => digits[1] < 60 && digits[2] < 60
                ? digits[0] * 3600 + digits[1] * 60 + digits[2] : null,
            _ => null,
        };
    }

    /// <summary>
    /// 90 gives "01:30" and 3725 gives "1:02:05"; hours are not padded.
    /// </summary>
    public static string Format(int seconds) =>
        seconds < 3600
            ? $"{seconds / 60:D2}:{seconds % 60:D2}"
            : $"{seconds / 3600}:{seconds / 60 % 60:D2}:{seconds % 60:D2}";

    /// <summary>合计行的写法：1′37″ / 2h03′37″。</summary>
    public static string Total(int seconds) =>
        seconds < 3600
            ? $"{seconds / 60}′{seconds % 60:D2}″"
            : $"{seconds / 3600}h{seconds / 60 % 60:D2}′{seconds % 60:D2}″";
}
