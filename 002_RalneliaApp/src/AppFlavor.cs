using System;
using System.IO;
using Ralnelia.Core.Sync;

namespace Ralnelia.App;

/// <summary>
/// Build-wide settings, with environment overrides for the server, update feed and data folder.
/// </summary>
public static class AppFlavor
{
    // Always false in this build; the server can be overridden with the
    // RALNELIA_SERVER environment variable below.
    public static bool IsDev => false;

    public const string DisplayName = "Ralnelia";

    private static readonly Uri DefaultServer = ServerConfig.Production;

    /// RALNELIA_SERVER, when set to an absolute URI, overrides the production server.
    public static Uri Server
        => Uri.TryCreate(Environment.GetEnvironmentVariable("RALNELIA_SERVER"), UriKind.Absolute, out var server)
            ? server
            : DefaultServer;

    /// RALNELIA_UPDATE_FEED, when set to an absolute URI, overrides the update feed; null keeps the default.
    public static Uri? UpdateFeed
        => Uri.TryCreate(Environment.GetEnvironmentVariable("RALNELIA_UPDATE_FEED"), UriKind.Absolute, out var feed)
            ? feed
            : null;

    /// RALNELIA_DATA_DIR, when set, overrides the data folder under the
    /// roaming application data directory.
    public static string DataDirectory
        => Environment.GetEnvironmentVariable("RALNELIA_DATA_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DataFolder);

    public static string Version => typeof(AppFlavor).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";

    public const string DataFolder = "Ralnelia";
}
