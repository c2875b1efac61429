/*
 * Turns launching at sign-in on or off for the current user by writing or deleting a value under
 * the HKCU Run key that holds the quoted path of the running executable.
 */
using Microsoft.Win32;

namespace Ralnelia.App;

/// <summary>
/// 开机自启。写在 HKCU 的 Run 里——当前用户自己的，不用提权，卸了软件也好清。
/// 写的是当前这个 exe 的路径；搬了位置就记不到了，开一回就好。
/// </summary>
internal static class StartupLaunch
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static string ValueName => "Ralnelia";

    /// <summary>当前 exe 的路径。</summary>
    private static string? ExePath => Environment.ProcessPath;

    public static bool Enabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                // Uses containment rather than equality because the stored value is quoted; a
                // different stored path or an unknown process path reads as off.
                return key?.GetValue(ValueName) is string s
                    && ExePath is { } path
                    && s.Contains(path, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
            {
                return false;
            }
        }
        set
        {
            try
            {
                // CreateSubKey opens the key for writing and creates it if it is missing.
                using var key = Registry.CurrentUser.CreateSubKey(RunKey);
                if (value && ExePath is { } path)
                {
                    // 带引号：可执行文件路径里一般有空格。
                    key.SetValue(ValueName, $"\"{path}\"");
                }
                else
                {
                    // This branch is also taken when the process path is unknown; a missing value
                    // is not an error, so turning launch off twice is harmless.
                    key.DeleteValue(ValueName, throwOnMissingValue: false);
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
            {
                // 组策略禁了 Run 的写入，就静默不动。
            }
        }
    }
}
