/*
 * Checks rules the client keeps on its own: Windows-safe file names and paths held inside a root
 * folder, numbered name candidates, saving and loading SyncState, the Refresher's retries and
 * clearing of the session, which IP addresses count as the home network, and Ticket checks. Tests
 * that touch the disk work in their own temporary folder, which Dispose deletes.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PriteTro.Transfer;

namespace PriteTro.Tests;

public sealed class RulesTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("pritetro-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void SafeNamesFollowWindowsRules()
    {
        // Characters Windows forbids, such as <, |, ? and tab, become underscores, and trailing
        // dots and spaces are dropped. Reserved device names such as CON or lpt9 get a leading
        // underscore in any case, but a longer name that only begins with one, such as CONSOLE, is
        // kept.
        Assert.Equal("a_b_c_.txt", SafeNames.FileName("a<b|c?.txt"));
        Assert.Equal("name", SafeNames.FileName("name. . "));
        Assert.Equal("x_y", SafeNames.FileName("x\ty"));
        Assert.Equal("_CON.txt", SafeNames.FileName("CON.txt"));
        Assert.Equal("_lpt9", SafeNames.FileName("lpt9"));
        Assert.Equal("CONSOLE.txt", SafeNames.FileName("CONSOLE.txt"));
        // A name made only of spaces and dots must still give a name that is not empty.
        Assert.NotEmpty(SafeNames.FileName(" .."));
    }

    [Fact]
    public void InsideRefusesAPathThatLeavesTheRoot()
    {
        // Inside joins a relative path to the root. It throws InvalidDataException when the result
        // would leave the root, whether through .. or through an absolute path elsewhere.
        Assert.Equal(Path.Combine(dir, "a", "b.txt"), SafeNames.Inside(dir, Path.Combine("a", "b.txt")));
        Assert.Throws<InvalidDataException>(() => SafeNames.Inside(dir, Path.Combine("..", "x.txt")));
        Assert.Throws<InvalidDataException>(() => SafeNames.Inside(dir, Path.GetTempPath()));
    }

    [Fact]
    public void InsideTakesADriveRootAsTheFolder()
    {
        // A drive root already ends with a separator, and Inside must still accept paths below it.
        var root = Path.GetPathRoot(dir)!;
        Assert.Equal(Path.Combine(root, "a", "b.txt"), SafeNames.Inside(root, Path.Combine("a", "b.txt")));
    }

    [Fact]
    public void CandidatesNumberTheNameAndEndWithTheNode()
    {
        var node = Guid.NewGuid();
        // Candidates start with the plain name and then insert (2), (3) and so on before the
        // extension. The last one carries the node id in N form, and no candidate repeats.
        var all = SafeNames.Candidates(dir, "f", "photo.jpg", node).ToList();
        Assert.Equal(["photo.jpg", "photo (2).jpg", "photo (3).jpg"], all.Take(3));
        Assert.Contains(node.ToString("N"), all[^1]);
        Assert.Equal(all.Count, all.Distinct().Count());

        // A name too long for a Windows path is cut, the node id kept.
        var longName = new string('a', 400) + ".jpg";
        var last = SafeNames.Candidates(dir, "f", longName, node).Last();
        // The path must fit in 259 characters, or else the name itself must be cut to at most 60.
        // Either way it ends with the node id and the extension.
        Assert.True(Path.Combine(dir, "f", last).Length <= 259 || last.Length <= 60);
        Assert.EndsWith($"({node:N}).jpg", last);
    }

    [Fact]
    public void SyncStateRoundTripsAndRefusesADamagedFile()
    {
        var path = Path.Combine(dir, "state.json");
        // A state file that does not exist loads as an empty state.
        Assert.Empty(SyncState.Load(path).Entries);

        var node = Guid.NewGuid();
        var state = new SyncState { Account = Guid.NewGuid() };
        // Fills entries, uploads, backoff and spent, so the round trip covers each of them.
        state.Entries[node] = new() { Node = node, Path = "a.txt", Sha = "ab", Size = 3, GoneInCloud = true };
        state.Uploads.Add(new() { Path = "b.txt", Key = "k", Target = node, Id = Guid.NewGuid() });
        state.Backoff["u:b.txt"] = new(2, DateTimeOffset.UnixEpoch);
        state.Spent["2026-12-13"] = 42;
        state.Save(path);

        var back = SyncState.Load(path);
        Assert.Equal(state.Account, back.Account);
        Assert.True(back.Entries[node].GoneInCloud);
        Assert.Equal(state.Uploads[0].Id, back.Uploads[0].Id);
        Assert.Equal(2, back.Backoff["u:b.txt"].Count);
        Assert.Equal(42, back.Spent["2026-12-13"]);
        // Save must leave no file with the .new suffix behind.
        Assert.False(File.Exists(path + ".new"));

        // Broken JSON must throw JsonException and a literal null InvalidDataException, rather
        // than load as an empty state.
        File.WriteAllText(path, "{ broken");
        Assert.ThrowsAny<JsonException>(() => SyncState.Load(path));
        File.WriteAllText(path, "null");
        Assert.Throws<InvalidDataException>(() => SyncState.Load(path));
    }

    /// <summary>
    /// Keeps the refresh token in memory, starting from the given value.
    /// </summary>
    private sealed class Store(string? token) : ISessionStore
    {
        public string? Token { get; private set; } = token;
        public void Rotated(string token) => Token = token;
        public void Clear() => Token = null;
    }

    [Fact]
    public async Task RefresherRetriesWithOneOperationAndStoresTheNewToken()
    {
        var store = new Store("r1");
        var seen = new List<(string Token, string Operation)>();
        var pauses = new List<int>();
        // The refresh fails first with a network error, then with a 503, and succeeds on the third
        // try. The pause delegate records each wait instead of sleeping.
        var refresher = new Refresher(store, (token, op, _) =>
        {
            seen.Add((token, op));
            if (seen.Count == 1) throw new HttpRequestException("down");
            if (seen.Count == 2) throw new ApiException(503, "server_error");
            return Task.FromResult(JsonDocument.Parse("""{"refreshToken":"r2","accessToken":"a2"}""").RootElement);
        }, (ms, _) => { pauses.Add(ms); return Task.CompletedTask; });

        var answer = await refresher.Run(default);

        Assert.Equal("a2", answer.GetProperty("accessToken").GetString());
        Assert.Equal("r2", store.Token);
        Assert.Equal(3, seen.Count);
        // All three tries must carry the same operation value, with one pause between each pair of
        // tries.
        Assert.Single(seen.Select(s => s.Operation).Distinct());
        Assert.Equal(2, pauses.Count);
    }

    [Fact]
    public async Task RefresherClearsTheStoreWhenRefusedOrEmpty()
    {
        var store = new Store("r1");
        // A 401 from the cloud must reach the caller and clear the stored token.
        var refused = new Refresher(store, (_, _, _) => throw new ApiException(401, "revoked"), (_, _) => Task.CompletedTask);
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => refused.Run(default))).Status);
        Assert.Null(store.Token);

        var calls = 0;
        // With the store now empty, Run must fail with 401 without calling the delegate.
        var none = new Refresher(store, (_, _, _) => { calls++; throw new InvalidOperationException(); });
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => none.Run(default))).Status);
        Assert.Equal(0, calls);

        // The network never coming back ends with its own failure, not a cleared session.
        store.Rotated("r3");
        var down = new Refresher(store, (_, _, _) => throw new HttpRequestException("down"), (_, _) => Task.CompletedTask);
        await Assert.ThrowsAsync<HttpRequestException>(() => down.Run(default));
        Assert.Equal("r3", store.Token);
    }

    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("10.1.2.3", true)]
    [InlineData("172.16.0.1", true)]
    [InlineData("172.31.255.1", true)]
    [InlineData("192.168.1.5", true)]
    [InlineData("169.254.3.4", true)]
    [InlineData("fe80::1", true)]
    [InlineData("fd12::1", true)]
    [InlineData("::ffff:192.168.1.5", true)]
    [InlineData("::1", true)]
    [InlineData("172.32.0.1", false)]
    [InlineData("8.8.8.8", false)]
    [InlineData("192.0.2.2", false)]
    [InlineData("2001:db8::1", false)]
    [InlineData("::ffff:8.8.8.8", false)]
    public void HomeNetworkKnowsHomeAddresses(string ip, bool home) =>
        Assert.Equal(home, HomeNetwork.IsHome(IPAddress.Parse(ip)));

    /// <summary>
    /// Builds a ticket in the form Check reads: v1, a dot, the JSON body encoded by ToB64, a dot,
    /// and the HMAC-SHA256 of the text "v1." plus that body under the secret, also encoded by
    /// ToB64.
    /// </summary>
    private static string Sign(byte[] secret, object body)
    {
        var b = Ticket.ToB64(JsonSerializer.SerializeToUtf8Bytes(body));
        return $"v1.{b}.{Ticket.ToB64(HMACSHA256.HashData(secret, Encoding.ASCII.GetBytes("v1." + b)))}";
    }

    [Fact]
    public void TicketIsCheckedForReceiverUserTimeAndMac()
    {
        var secret = RandomNumberGenerator.GetBytes(32);
        var (receiver, user) = (Guid.NewGuid(), Guid.NewGuid());
        var now = DateTimeOffset.UtcNow;
        // The body holds receiver r, user u, expiry exp in Unix seconds, device id d and device
        // name n. The Sender must come back with the spaces trimmed from the name.
        object Body(Guid r, Guid u, DateTimeOffset exp) => new { r, u, exp = exp.ToUnixTimeSeconds(), d = "phone-1", n = " Пиксель " };

        var good = Sign(secret, Body(receiver, user, now.AddMinutes(5)));
        Assert.Equal(new Sender("phone-1", "Пиксель"), Ticket.Check(good, secret, receiver, user, now));

        // Check returns null for a ticket made for another receiver or another user, one that
        // expires exactly now, one signed with another secret, one with altered text, and one
        // checked against an empty secret.
        Assert.Null(Ticket.Check(Sign(secret, Body(Guid.NewGuid(), user, now.AddMinutes(5))), secret, receiver, user, now));
        Assert.Null(Ticket.Check(Sign(secret, Body(receiver, Guid.NewGuid(), now.AddMinutes(5))), secret, receiver, user, now));
        Assert.Null(Ticket.Check(Sign(secret, Body(receiver, user, now)), secret, receiver, user, now));
        Assert.Null(Ticket.Check(good, RandomNumberGenerator.GetBytes(32), receiver, user, now));
        Assert.Null(Ticket.Check(good + "x", secret, receiver, user, now));
        Assert.Null(Ticket.Check(good, [], receiver, user, now));
    }
}
