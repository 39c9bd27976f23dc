/*
 * Runs the CloudStub cloud on a free loopback port for one test. It signs the seeded account in
 * once to learn its id and hands out signed-in CloudApi clients. Between lets a test answer or
 * change storage requests before they go out.
 */
using CloudStub;
using Microsoft.AspNetCore.Builder;

namespace PriteTro.Tests;

/// <summary>The cloud stand-in on a free loopback port, for one test.</summary>
public sealed class Stand : IAsyncDisposable
{
    private readonly WebApplication app;

    public Cloud Cloud { get; }

    public Uri Url { get; }

    public Guid Seed { get; private set; }

    private Stand(Cloud cloud, WebApplication app, Uri url)
    {
        Cloud = cloud;
        this.app = app;
        Url = url;
        // The cloud is given its real address, which is known only once the port has been bound.
        Cloud.Base = url;
    }

    public static async Task<Stand> Start()
    {
        var cloud = new Cloud();
        // Port 0 lets the system choose a free port, and app.Urls gives the bound address after
        // StartAsync.
        var app = Cloud.Build(cloud, "http://127.0.0.1:0");
        await app.StartAsync();
        var stand = new Stand(cloud, app, new Uri(app.Urls.First() + "/"));
        stand.Seed = await (await stand.SignIn()).AccountId(default);
        return stand;
    }

    public async Task<CloudApi> SignIn(string account = Cloud.SeedEmail, string password = Cloud.SeedPassword)
    {
        // The pause returns at once, so retries inside tests do not wait.
        var api = new CloudApi(Url.ToString(), new MemoryStore(), pause: (_, _) => Task.CompletedTask);
        await api.Login(account, password, "test", default);
        return api;
    }

    public async ValueTask DisposeAsync() => await app.DisposeAsync();

    public sealed class MemoryStore : ISessionStore
    {
        public string? Token { get; private set; }
        public void Rotated(string token) => Token = token;
        public void Clear() => Token = null;
    }
}

/// <summary>Stands between a downloader or part sender and the storage: <c>answer</c> may answer or change a request; null sends it on.</summary>
public sealed class Between(Func<HttpRequestMessage, HttpResponseMessage?> answer) : DelegatingHandler(new SocketsHttpHandler())
{
    /// <summary>
    /// A non-null answer is returned without touching the network, and null passes the request on
    /// to the sockets handler.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
        answer(request) is { } r ? Task.FromResult(r) : base.SendAsync(request, ct);
}
