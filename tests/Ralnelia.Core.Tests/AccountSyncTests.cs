/*
 * Integration tests that drive AccountService, SyncEngine and ProjectRepository on simulated
 * devices from ServerFixture.Device against the stub server, then check what each device's
 * repository and the server hold. One ServerFixture is shared by the whole class, so each test
 * registers a fresh account through server.Register instead of assuming an empty store. Only the
 * founders test makes its own fixture. Some tests reach into server.Store under its Lock to drop
 * tokens or read stored records directly, the same lock every stub handler takes.
 */
using System.Text.Json.Nodes;
using Ralnelia.Core.Account;
using Ralnelia.Core.Storage;
using Ralnelia.Core.Sync;

namespace Ralnelia.Core.Tests;

/// <summary>Sign-in and sync against the stub server, through AccountService, SyncEngine and ProjectRepository.</summary>
public class AccountSyncTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task TwoDataFolders_OneAccount_ProjectsFoldersEditsTrashAndDeletesTravel()
    {
        using var a = server.Device();
        using var b = server.Device();
        // The folder is made before registering, and the test later checks that device b receives
        // it too.
        var folder = a.Repo.AddFolder("work", "客户");
        var name = await server.Register(a);
        var kept = NewProject.Create(a.Repo, "work", "片子");
        var trashed = NewProject.Create(a.Repo, "work", "旧片");
        var gone = NewProject.Create(a.Repo, "work", "废片");
        await a.Sync.SyncAsync();
        Assert.Equal(SyncStatusKind.Synced, a.Sync.Status.Kind);

        // Signing in runs the first sync.
        Assert.True(await b.Account.LoginAsync(name, ServerFixture.Password));
        // Sorting by ordinal comparison makes the check independent of the order in which the pull
        // returns projects.
        Assert.Equal(["废片", "旧片", "片子"], b.Repo.Projects.Select(p => p.Name).Order(StringComparer.Ordinal));
        Assert.Contains(b.Repo.Types, t => t.Id == folder);

        // Versions less than 0.01 s apart count as the same (SyncEngine.Same).
        await Task.Delay(20);
        b.Repo.Update(kept, p => p.Rename("成片"));
        b.Repo.MoveToTrash([trashed]);
        b.Repo.DeletePermanently(new HashSet<Guid> { gone });
        // b pushes its rename, trash and permanent delete first, so that a's sync can then pull
        // all three.
        await b.Sync.SyncAsync();
        await a.Sync.SyncAsync();
        Assert.Equal("成片", a.Repo.Get(kept)!.Name);
        // The trashed project still exists with IsDeleted set, while the permanently deleted one
        // is gone entirely, so the two kinds of removal are told apart.
        Assert.True(a.Repo.Get(trashed)!.IsDeleted);
        Assert.Null(a.Repo.Get(gone));
        // One tuple holds three checks: a is synced, and neither device has changes left to send.
        Assert.Equal((SyncStatusKind.Synced, 0, 0), (a.Sync.Status.Kind, a.Sync.PendingCount, b.Sync.PendingCount));
        // The next start reads the session back from the vault and account.json.
        Assert.Equal(a.Account.Session, new AccountService(server.Url, a.Repo.Directory, a.Vault).Session);
    }

    [Fact]
    public async Task Pull_ReadsPastOnePageOfTwoHundred()
    {
        using var a = server.Device();
        var name = await server.Register(a);
        // 201 projects is one more than the largest page the stub serves, since it clamps perPage
        // to 1–200, so the pull on b can only reach 201 by asking for a second page.
        a.Repo.RecoverProjects(Enumerable.Range(0, 201).Select(i => new Model.Project($"项目{i}", Model.ProjectType.OtherId)), []);
        await a.Sync.SyncAsync();
        using var b = server.Device();
        Assert.True(await b.Account.LoginAsync(name, ServerFixture.Password));
        Assert.Equal(201, b.Repo.Projects.Count);
    }

    [Fact]
    public async Task WrongPasswordOrCode_GivesServerMessage_AndNoSession()
    {
        using var a = server.Device();
        var name = await server.Register(a);
        using var b = server.Device();
        var wrong = await Assert.ThrowsAsync<ApiException>(() => b.Account.LoginAsync(name, "wrong-password"));
        Assert.Equal((400, "账号或密码不对"), (wrong.Status, wrong.Message));
        await b.Account.SendCodeAsync(CodeChannel.Email, ServerFixture.Email(name), CodePurpose.Login);
        // "12345" has five digits while the stub always issues six, so it can never match the code
        // it sent.
        wrong = await Assert.ThrowsAsync<ApiException>(() => b.Account.LoginWithCodeAsync(CodeChannel.Email, ServerFixture.Email(name), "12345"));
        Assert.Equal((400, "验证码不对或已过期"), (wrong.Status, wrong.Message));
        // A failed sign-in leaves nothing behind: no session, no token in the vault and no
        // account.json in the data folder.
        Assert.False(b.Account.IsSignedIn);
        Assert.Null(b.Vault.Token);
        Assert.False(File.Exists(Path.Combine(b.Repo.Directory, "account.json")));
    }

    [Fact]
    public async Task TokenTheServerNoLongerAccepts_SignsOut_InSyncAndRefresh()
    {
        using var a = server.Device();
        var name = await server.Register(a);
        // With the token gone, the stub no longer finds a caller for it and answers 401 on every
        // signed-in endpoint.
        lock (server.Store.Lock) server.Store.Tokens.Remove(a.Vault.Token!);
        await a.Sync.SyncAsync();
        Assert.False(a.Account.IsSignedIn);
        Assert.Equal(SyncStatusKind.Failed, a.Sync.Status.Kind);
        Assert.Equal("登录已过期，请重新登录", a.Sync.Summary.Text);

        Assert.True(await a.Account.LoginAsync(name, ServerFixture.Password));
        // The same rejection is checked on the refresh path, which in the stub answers 401 when
        // the token is unknown.
        lock (server.Store.Lock) server.Store.Tokens.Remove(a.Vault.Token!);
        await a.Account.RefreshAsync();
        Assert.False(a.Account.IsSignedIn);
        Assert.Null(a.Vault.Token);
    }

    [Fact]
    public async Task ResetPassword_AndBindPhone_ThenSignInWithEither()
    {
        using var a = server.Device();
        var name = await server.Register(a);
        // Eight random digits after "139" give an 11-digit number, so repeated runs on the shared
        // fixture are unlikely to hit a phone the stub already holds, which it would refuse to
        // bind.
        var phone = "139" + Random.Shared.Next(10_000_000, 99_999_999);
        await a.Account.SendCodeAsync(CodeChannel.Sms, phone, CodePurpose.Bind);
        await a.Account.BindAsync(CodeChannel.Sms, phone, server.Code(phone, "bind", "sms"));
        Assert.Equal(phone, a.Account.Session!.Phone);

        using var b = server.Device();
        var email = ServerFixture.Email(name);
        await b.Account.SendCodeAsync(CodeChannel.Email, email, CodePurpose.Reset);
        Assert.True(await b.Account.ResetPasswordAsync(CodeChannel.Email, email, server.Code(email, "reset"), "new-password"));
        b.Account.Logout();
        // Signing in with the phone works because the stub matches the identity against username,
        // email or phone, and the password was reset from the other device through the email.
        Assert.True(await b.Account.LoginAsync(phone, "new-password"));
        Assert.Equal((name, phone), (b.Account.Session!.Username, b.Account.Session.Phone));
    }

    [Theory]
    [InlineData(AccountConflictChoice.Replace)]
    [InlineData(AccountConflictChoice.Merge)]
    [InlineData(AccountConflictChoice.Cancel)]
    public async Task SigningIntoAnotherAccount_FollowsTheChoice(AccountConflictChoice choice)
    {
        using var other = server.Device();
        var second = await server.Register(other);
        var theirs = NewProject.Create(other.Repo, "work", "乙的");
        await other.Sync.SyncAsync();
        using var d = server.Device();
        var first = await server.Register(d);
        var mine = NewProject.Create(d.Repo, "work", "甲的");
        await d.Sync.SyncAsync();
        // After logging out, d still holds its own local project, so signing into a different
        // account raises the account conflict.
        d.Account.Logout();

        string? asked = null;
        // Records the previous and next account names it is asked about, and answers with the
        // choice under test.
        d.Sync.ResolveAccountConflict = (previous, next) => { asked = previous + "→" + next; return Task.FromResult(choice); };
        var email = ServerFixture.Email(second);
        await d.Account.SendCodeAsync(CodeChannel.Email, email, CodePurpose.Login);
        var signedIn = await d.Account.LoginWithCodeAsync(CodeChannel.Email, email, server.Code(email, "login"));

        Assert.Equal(first + "→" + second, asked);
        // Cancel should leave d signed out, and LoginWithCodeAsync should return false.
        Assert.Equal(choice != AccountConflictChoice.Cancel, signedIn && d.Account.IsSignedIn);
        // Replace keeps only the second account's project, Merge keeps both, and Cancel keeps only
        // d's own.
        Guid[] expected = choice switch
        {
            AccountConflictChoice.Replace => [theirs],
            AccountConflictChoice.Merge => [mine, theirs],
            _ => [mine],
        };
        Assert.Equal(expected.Order(), d.Repo.Projects.Select(p => p.Id).Order());
        // What Merge keeps is uploaded to the second account.
        await other.Sync.SyncAsync();
        // other syncs again to see whether d uploaded its project to the second account, which
        // should happen only under Merge.
        Assert.Equal(choice == AccountConflictChoice.Merge, other.Repo.Get(mine) is not null);
    }

    [Fact]
    public async Task DeleteAccount_TakesItsRecordsAlong_AndSignsOut()
    {
        using var a = server.Device();
        var name = await server.Register(a);
        NewProject.Create(a.Repo, "work", "片子");
        await a.Sync.SyncAsync();
        // The user id is saved before deletion, because the session is gone afterwards.
        var id = a.Account.Session!.UserId;

        await a.Account.DeleteAccountAsync();
        Assert.False(a.Account.IsSignedIn);
        Assert.Equal((SyncStatusKind.Off, null), (a.Sync.Status.Kind, a.Sync.StateSnapshot.UserId));
        // The stub's delete removes every projects and libraries record whose owner is that id.
        lock (server.Store.Lock)
            Assert.DoesNotContain(server.Store.Records("projects").Concat(server.Store.Records("libraries")),
                r => r!["owner"]!.ToString() == id);
        // The stub no longer has the user, so password sign-in throws.
        await Assert.ThrowsAsync<ApiException>(() => a.Account.LoginAsync(name, ServerFixture.Password));
    }

    [Fact]
    public async Task FoundersRemaining_IsTheSeatsLessTheFounders()
    {
        // A separate one-seat server keeps the founder count free of registrations made by the
        // other tests on the shared fixture.
        using var small = new ServerFixture(["--seats", "1"]);
        using var a = small.Device();
        await a.Account.RefreshFoundersAsync();
        // With no users yet, remaining is 1 − 0 = 1, so founder seats are open.
        Assert.True(a.Account.FoundersOpen);
        await small.Register(a);
        Assert.True(a.Account.IsFounder);
        await a.Account.RefreshFoundersAsync();
        // a took founder number 1, so remaining is 1 − 1 = 0 and seats are closed.
        Assert.False(a.Account.FoundersOpen);
        using var b = small.Device();
        await small.Register(b);
        // The only number in the stub's range 1..1 is taken, so FirstOrDefault gives 0 and b gets
        // no founder number.
        Assert.False(b.Account.IsFounder);
    }

    [Fact]
    public async Task Feedback_IsStored_WithTheSignedInUser()
    {
        using var a = server.Device();
        // The stub accepts feedback without checking who is signed in or setting an owner, so this
        // send succeeds before registration.
        await a.Account.SendFeedbackAsync("没登录也能反馈", "");
        await server.Register(a);
        await a.Account.SendFeedbackAsync("同步很好用", "qq 123");
        List<JsonObject> stored;
        lock (server.Store.Lock) stored = server.Store.Records("feedback").OfType<JsonObject>().ToList();
        // Feedback sent while signed out carries no user field.
        Assert.Contains(stored, f => f["text"]!.ToString() == "没登录也能反馈" && f["user"] is null);
        // Feedback sent while signed in carries the user id along with the contact text and the
        // platform.
        Assert.Contains(stored, f => f["text"]!.ToString() == "同步很好用" && f["contact"]!.ToString() == "qq 123" &&
            f["user"]!.ToString() == a.Account.Session!.UserId && f["platform"]!.ToString() == "Windows");
    }
}
