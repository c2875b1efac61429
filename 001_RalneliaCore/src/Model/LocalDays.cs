using System.Globalization;

namespace Ralnelia.Core.Model;

/// <summary>本地日期的键 yyyy-MM-dd（不随文化变化，按序号比较就是日期顺序）。</summary>
public static class LocalDays
{
    public static string Today => KeyOfLocal(DateTime.Today);

    /// <summary>The local day a UTC moment falls on.</summary>
    public static string Key(DateTime utc) => KeyOfLocal(Model.Today.Local(utc));

    public static string KeyOfLocal(DateTime localDay) =>
        localDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Local calendar days from a to b.</summary>
    public static int DaysBetween(DateTime a, DateTime b) => Model.Today.Days(a, b);
}
