/*
 * Runs UpdateChecker against fixed feed bodies and checks both what it offers and how its
 * SyncBlocked flag holds back a later sync on a device registered with the stub server. The
 * current version is 1.4.0, so a 1.5.0 feed is offered, a 1.4.0 feed is up to date, a
 * minimumVersion of 2.0 blocks sync, and a plain-http link or a body that is not JSON fails.
 */
using System.Net;
using Ralnelia.Core.Sync;

namespace Ralnelia.Core.Tests;

public class UpdateCheckerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Theory]
    [InlineData("""{"version":"1.5.0","url":"https://downloads.example/r.exe","notes":["新功能"]}""", UpdateState.Available, true, SyncStatusKind.Synced)]
    [InlineData("""{"version":"2.0.0","url":"https://downloads.example/r.exe","minimumVersion":"2.0"}""", UpdateState.Available, true, SyncStatusKind.Blocked)]
    [InlineData("""{"version":"1.4.0","url":"https://downloads.example/r.exe"}""", UpdateState.UpToDate, false, SyncStatusKind.Synced)]
    [InlineData("""{"version":"1.5.0","url":"http://downloads.example/r.exe"}""", UpdateState.Failed, false, SyncStatusKind.Synced)]
    [InlineData("""<html>""", UpdateState.Failed, false, SyncStatusKind.Synced)]
    public async Task Feed_OffersANewerVersion_BlocksSyncBelowMinimum_OrFails(string feed, UpdateState state, bool offered, SyncStatusKind sync)
    {
        using var d = server.Device();
        var updates = new UpdateChecker("1.4.0", d.Repo.Directory, new Uri("https://downloads.example/latest-windows.json"), new Feed(feed));
        // The sync engine reads the checker's flag each time through this delegate.
        d.Sync.IsSyncBlocked = () => updates.SyncBlocked;
        // Registering gives the device a session, so SyncAsync can reach Synced or Blocked.
        await server.Register(d);

        Assert.Equal(offered, await updates.CheckAsync(userInitiated: false));
        Assert.Equal(state, updates.State);
        await d.Sync.SyncAsync();
        Assert.Equal(sync, d.Sync.Status.Kind);
    }

    /// <summary>
    /// Answers every request with status 200 and the fixed body, so no real feed is ever fetched.
    /// </summary>
    private sealed class Feed(string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
    }
}
