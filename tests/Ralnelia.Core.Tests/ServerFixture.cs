using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Ralnelia.Core.Account;
using Ralnelia.Core.Storage;
using Ralnelia.Core.Sync;
using Ralnelia.Stubs;

namespace Ralnelia.Core.Tests;

/// <summary>The stub server (stubs/ApiServer) in this process on a free port of 127.0.0.1.</summary>
public sealed class ServerFixture : IDisposable
{
    public const string Password = "password1";
    private readonly WebApplication _app;

    public ServerFixture() : this([]) { }

    internal ServerFixture(string[] args)
    {
        _app = ApiServer.Build(["--urls", "http://127.0.0.1:0", .. args]);
        _app.StartAsync().GetAwaiter().GetResult();
        Url = new Uri(_app.Urls.First() + "/");
    }

    public Uri Url { get; }
    public Store Store => _app.Services.GetRequiredService<Store>();

    public Device Device() => new(Url);

    public static string Email(string name) => name + "@example.test";

    /// <summary>The code the server printed for this target and purpose.</summary>
    public string Code(string target, string purpose, string channel = "email")
    {
        lock (Store.Lock) return Store.CodeFor(channel, target, purpose)!;
    }

    /// <summary>Registers a new user by email through the device's account; gives the username.</summary>
    public async Task<string> Register(Device device)
    {
        var name = "u" + Guid.NewGuid().ToString("N")[..10];
        await device.Account.SendCodeAsync(CodeChannel.Email, Email(name), CodePurpose.Register);
        Assert.True(await device.Account.RegisterAsync(CodeChannel.Email, Email(name), Code(Email(name), "register"), Password, name));
        return name;
    }

    public void Dispose() => _app.StopAsync().GetAwaiter().GetResult();
}

/// <summary>One data folder with the core joined as App.OnStartup joins it; the vault kept in memory.</summary>
public sealed class Device : IDisposable
{
    private readonly TempLibrary _lib = new();
    public MemoryCredentialStore Vault { get; } = new();
    public ProjectRepository Repo => _lib.Repo;
    public AccountService Account { get; }
    public SyncEngine Sync { get; }

    public Device(Uri server)
    {
        Account = new AccountService(server, Repo.Directory, Vault);
        Sync = new SyncEngine(Repo, () => Account.SyncSession);
        Account.Attach(Sync);
    }

    public void Dispose()
    {
        Sync.Dispose();
        _lib.Dispose();
    }
}
