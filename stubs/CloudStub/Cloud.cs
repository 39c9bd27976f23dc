// Stand-in for the IXVERIO cloud and its storage, which cannot be reached from here: the v1 API that
// CloudApi calls, storage links for downloads and part uploads, the release history, and what a phone
// asks the cloud for (receivers and tickets). Everything is kept in memory, on real bytes.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudStub;

public sealed class Cloud
{
    public const string SeedEmail = "demo@example.com";
    public const string SeedPhone = "+994500000000";
    public const string SeedPassword = "demo12345";

    private readonly object gate = new();
    private readonly List<Account> accounts = [];
    private readonly Dictionary<string, Session> refresh = [];
    private readonly Dictionary<string, JsonObject> refreshed = [];
    private readonly Dictionary<string, Session> access = [];
    private readonly Dictionary<Guid, Node> nodes = [];
    private readonly Dictionary<string, byte[]> blobs = [];
    private readonly Dictionary<Guid, Upload> uploads = [];
    private readonly Dictionary<string, Guid> uploadKeys = [];
    private readonly Dictionary<Guid, Receiver> receivers = [];
    private readonly Dictionary<string, List<Guid>> shares = [];
    private readonly Dictionary<(Guid, string), long> fetched = [];

    /// <summary>The address links are made with, such as http://127.0.0.1:5080/.</summary>
    public Uri Base { get; set; } = new("http://127.0.0.1:5080/");

    /// <summary>Bytes one part carries.</summary>
    public long PartSize { get; set; } = 5 << 20;

    /// <summary>The storage's daily download cap per account; null for none.</summary>
    public long? DownloadCap { get; set; }

    public Cloud() => AddAccount(SeedEmail, SeedPhone, SeedPassword, "Анна", "Петрова", 10_000_000_000);

    public Account AddAccount(string email, string phone, string password, string first, string last, long? limit)
    {
        var a = new Account(Guid.NewGuid(), email, phone, password, first, last) { Limit = limit };
        lock (gate) accounts.Add(a);
        return a;
    }

    /// <summary>Every access token handed out stops working, as when they run out.</summary>
    public void ExpireAccess()
    {
        lock (gate) access.Clear();
    }

    public sealed class Account(Guid id, string email, string phone, string password, string first, string last)
    {
        public Guid Id => id;
        public string Email => email;
        public string Phone => phone;
        public string Password => password;
        public string First => first;
        public string Last => last;
        public long? Limit { get; set; }
        public string? Plan { get; set; } = "Базовый";
        public DateTimeOffset? PlanUntil { get; set; } = DateTimeOffset.UtcNow.AddYears(1);
    }

    private sealed record Session(Guid Id, Guid Account);

    private sealed record Version(Guid Id, string Sha, long Size, DateTimeOffset At);

    private sealed class Node(Guid id, Guid owner, string name, string folder)
    {
        public Guid Id => id;
        public Guid Owner => owner;
        public string Name { get; set; } = name;
        public string Folder { get; set; } = folder;
        public bool Trashed { get; set; }
        public bool OnPc { get; set; }
        public DateTimeOffset Created { get; } = DateTimeOffset.UtcNow;
        public List<Version> Versions { get; } = [];
        public Version Last => Versions[^1];
    }

    private sealed class Upload(Guid id, Guid owner, string name, string folder, string sha, long size, Guid? target, long partSize)
    {
        public Guid Id => id;
        public Guid Owner => owner;
        public string Name => name;
        public string Folder => folder;
        public string Sha => sha;
        public long Size => size;
        public Guid? Target => target;
        public long PartSize => partSize;
        public int PartCount => (int)Math.Max(1, (size + partSize - 1) / partSize);
        public string State { get; set; } = "uploading";
        public Dictionary<int, (byte[] Bytes, string ETag)> Parts { get; } = [];
        public Guid? NodeId { get; set; }
        public Guid? VersionId { get; set; }
    }

    private sealed record Receiver(Guid Id, Guid Owner, string Name, string Cert, string Secret)
    {
        public string[] Addresses { get; set; } = [];
        public int Port { get; set; }
    }

    // ------------------------------------------------------------------ the server

    public static WebApplication Build(Cloud cloud, string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        cloud.Map(app);
        return app;
    }

    private static IResult Error(int status, string code) => Results.Json(new { code }, statusCode: status);

    private static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string Random() => B64(RandomNumberGenerator.GetBytes(24));

    private Session? Who(HttpContext c)
    {
        var h = c.Request.Headers.Authorization.ToString();
        lock (gate) return h.StartsWith("Bearer ") && access.TryGetValue(h[7..], out var s) ? s : null;
    }

    private JsonObject Tokens(Session s)
    {
        // The access token carries the account in "sub", as a JWT payload does.
        var payload = B64(JsonSerializer.SerializeToUtf8Bytes(new { sub = s.Account, sid = s.Id }));
        var token = $"{B64("{\"alg\":\"none\"}"u8.ToArray())}.{payload}.{Random()}";
        var next = Random();
        access[token] = s;
        refresh[next] = s;
        return new JsonObject { ["accessToken"] = token, ["refreshToken"] = next };
    }

    private static JsonObject Row(Node n) => new()
    {
        ["nodeId"] = n.Id, ["versionId"] = n.Last.Id, ["name"] = n.Name, ["size"] = n.Last.Size,
        ["sha256"] = n.Last.Sha, ["createdAt"] = n.Created, ["folder"] = n.Folder,
    };

    private long Used(Guid account) =>
        nodes.Values.Where(n => n.Owner == account && !n.Trashed).Sum(n => n.Last.Size);

    private Node? Mine(Session s, Guid id) =>
        nodes.TryGetValue(id, out var n) && n.Owner == s.Account && !n.Trashed ? n : null;

    private static async Task<JsonNode> Body(HttpContext c) =>
        await JsonNode.ParseAsync(c.Request.Body) ?? new JsonObject();

    /// <summary>
    /// Files land as a new node, or as a new version of the node the upload names; the upload then
    /// names the node and version it became.
    /// </summary>
    private Guid Land(Upload u)
    {
        if (u.Target is not { } t || !nodes.TryGetValue(t, out var n) || n.Owner != u.Owner || n.Trashed)
            nodes[(n = new Node(Guid.NewGuid(), u.Owner, u.Name, u.Folder)).Id] = n;

        n.Versions.Add(new(Guid.NewGuid(), u.Sha, u.Size, DateTimeOffset.UtcNow));
        n.OnPc = false;
        (u.NodeId, u.VersionId) = (n.Id, n.Last.Id);
        return n.Id;
    }

    private static JsonObject Answer(Upload u) => new()
    {
        ["uploadId"] = u.Id, ["mode"] = "multipart", ["state"] = u.State, ["partSize"] = u.PartSize,
        ["partCount"] = u.PartCount, ["nodeId"] = u.NodeId, ["versionId"] = u.VersionId,
    };

    /// <summary>Adds a file, or a new version of <paramref name="node"/>, directly, as the site or another computer would.</summary>
    public Guid Put(Guid account, string folder, string name, byte[] bytes, Guid? node = null)
    {
        var sha = Hex(SHA256.HashData(bytes));
        lock (gate)
        {
            blobs[sha] = bytes;
            return Land(new Upload(Guid.NewGuid(), account, name, folder, sha, bytes.Length, node, PartSize));
        }
    }

    /// <summary>The account's files as the cloud holds them: (folder, name, bytes, on-PC mark), trashed ones left out.</summary>
    public List<(Guid Node, string Folder, string Name, byte[] Bytes, bool OnPc)> Files(Guid account)
    {
        lock (gate)
            return [.. nodes.Values.Where(n => n.Owner == account && !n.Trashed)
                .Select(n => (n.Id, n.Folder, n.Name, blobs[n.Last.Sha], n.OnPc))];
    }

    public void Rename(Guid node, string folder, string name)
    {
        lock (gate) (nodes[node].Folder, nodes[node].Name) = (folder, name);
    }

    public void Trash(Guid node)
    {
        lock (gate) nodes[node].Trashed = true;
    }

    private void Map(WebApplication app)
    {
        app.MapPost("/v1/auth/login", async (HttpContext c) =>
        {
            var b = await Body(c);
            var email = (string?)b["email"];
            var phone = (string?)b["phone"];
            lock (gate)
            {
                var a = accounts.FirstOrDefault(a => (email is not null && a.Email.Equals(email, StringComparison.OrdinalIgnoreCase)
                    || phone is not null && a.Phone == phone) && a.Password == (string?)b["password"]);
                return a is null ? Error(401, "invalid_credentials") : Results.Json(Tokens(new(Guid.NewGuid(), a.Id)));
            }
        });

        app.MapPost("/v1/auth/refresh", async (HttpContext c) =>
        {
            var b = await Body(c);
            var token = (string?)b["refreshToken"] ?? "";
            var key = token + "|" + (string?)b["operationId"];
            lock (gate)
            {
                // The same operation repeated after a lost answer gets that answer again.
                if (refreshed.TryGetValue(key, out var again)) return Results.Json(again);
                if (!refresh.Remove(token, out var s)) return Error(401, "invalid_refresh_token");
                var answer = Tokens(s);
                refreshed[key] = answer;
                return Results.Json(answer);
            }
        });

        app.MapPost("/v1/auth/logout", (HttpContext c) =>
        {
            if (Who(c) is not { } s) return Error(401, "unauthorized");
            lock (gate)
                foreach (var d in new[] { refresh, access })
                    foreach (var k in d.Where(p => p.Value.Id == s.Id).Select(p => p.Key).ToList())
                        d.Remove(k);
            return Results.NoContent();
        });

        app.MapGet("/v1/media", (HttpContext c, int limit, int offset, string? scope) =>
        {
            if (Who(c) is not { } s) return Error(401, "unauthorized");
            lock (gate)
                return Results.Json(nodes.Values
                    .Where(n => n.Owner == s.Account && !n.Trashed && !(scope == "cloud" && n.OnPc))
                    .OrderBy(n => n.Created).Skip(offset).Take(limit).Select(Row).ToList());
        });

        app.MapGet("/v1/nodes/{id:guid}", (HttpContext c, Guid id) =>
        {
            if (Who(c) is not { } s) return Error(401, "unauthorized");
            lock (gate) return Mine(s, id) is { } n ? Results.Json(Row(n)) : Error(404, "not_found");
        });

        app.MapPatch("/v1/nodes/{id:guid}", async (HttpContext c, Guid id) =>
        {
            if (Who(c) is not { } s) return Error(401, "unauthorized");
            var b = await Body(c);
            lock (gate)
            {
                if (Mine(s, id) is not { } n) return Error(404, "not_found");
                n.Name = (string?)b["name"] ?? n.Name;
                n.Folder = (string?)b["folder"] ?? n.Folder;
                return Results.Json(Row(n));
            }
        });

        // «На ПК» marks a file gone from the computer; the trash takes it away.
        foreach (var mark in new[] { "pc", "trash" })
            app.MapPost($"/v1/nodes/{{id:guid}}/{mark}", (HttpContext c, Guid id) =>
            {
                if (Who(c) is not { } s) return Error(401, "unauthorized");
                lock (gate)
                {
                    if (Mine(s, id) is not { } n) return Error(404, "not_found");
                    if (mark == "pc") n.OnPc = true;
                    else n.Trashed = true;
                    return Results.NoContent();
                }
            });

        app.MapGet("/v1/versions/{id:guid}/download", (HttpContext c, Guid id) =>
        {
            if (Who(c) is not { } s) return Error(401, "unauthorized");
            lock (gate)
            {
                var v = nodes.Values.Where(n => n.Owner == s.Account && !n.Trashed)
                    .SelectMany(n => n.Versions).FirstOrDefault(v => v.Id == id);
                return v is null ? Error(404, "not_found")
                    : Results.Json(new { url = new Uri(Base, $"storage/{s.Account}/{v.Sha}"), sha256 = v.Sha, size = v.Size });
            }
        });

        // Storage: the file's bytes, from the Range asked for, counted against the day's cap.
        app.MapGet("/storage/{account:guid}/{sha}", (HttpContext c, Guid account, string sha) =>
        {
            lock (gate)
            {
                if (!blobs.TryGetValue(sha, out var bytes)) return Error(404, "not_found");
                var from = c.Request.GetTypedHeaders().Range?.Ranges.FirstOrDefault()?.From ?? 0;
                var day = (account, DateTime.UtcNow.ToString("yyyy-MM-dd"));
                var spent = fetched.GetValueOrDefault(day);
                if (DownloadCap is { } cap && spent >= cap) return Error(403, "download_cap_exceeded");
                fetched[day] = spent + Math.Max(0, bytes.Length - from);
                return Results.File(bytes, "application/octet-stream", enableRangeProcessing: true);
            }
        });

        app.MapPost("/v1/uploads", async (HttpContext c) =>
        {
            if (Who(c) is not { } s) return Error(401, "unauthorized");
            var b = await Body(c);
            var key = s.Account + "|" + c.Request.Headers["Idempotency-Key"];
            lock (gate)
            {
                if (uploadKeys.TryGetValue(key, out var known)) return Results.Json(Answer(uploads[known]));
                var size = (long?)b["size"] ?? -1;
                var sha = ((string?)b["sha256"] ?? "").ToLowerInvariant();
                var target = (Guid?)b["nodeId"];
                if (size < 0 || sha.Length != 64) return Error(400, "bad_request");
                var account = accounts.First(a => a.Id == s.Account);
                var replaced = target is { } t && Mine(s, t) is { } old ? old.Last.Size : 0;
                if (account.Limit is { } limit && Used(s.Account) - replaced + size > limit) return Error(507, "quota_exceeded");

                var u = new Upload(Guid.NewGuid(), s.Account, (string?)b["name"] ?? "", (string?)b["folder"] ?? "", sha, size, target, PartSize);
                uploads[u.Id] = u;
                uploadKeys[key] = u.Id;
                // Bytes the storage already holds are not sent again.
                if (blobs.ContainsKey(sha))
                {
                    Land(u);
                    u.State = "deduplicated";
                }
                return Results.Json(Answer(u));
            }
        });

        app.MapGet("/v1/uploads/{id:guid}", (HttpContext c, Guid id) =>
        {
            if (Who(c) is not { } s) return Error(401, "unauthorized");
            lock (gate)
                return uploads.TryGetValue(id, out var u) && u.Owner == s.Account ? Results.Json(Answer(u)) : Error(404, "not_found");
        });

        app.MapPost("/v1/uploads/{id:guid}/urls", async (HttpContext c, Guid id) =>
        {
            if (Who(c) is not { } s) return Error(401, "unauthorized");
            var asked = (await Body(c))["parts"]!.AsArray().Select(p => (int)p!).ToList();
            lock (gate)
            {
                if (!uploads.TryGetValue(id, out var u) || u.Owner != s.Account) return Error(404, "not_found");
                if (u.State != "uploading") return Error(409, "not_uploading");
                return Results.Json(new
                {
                    uploaded = u.Parts.Select(p => new { partNumber = p.Key, etag = p.Value.ETag }),
                    parts = asked.Where(n => n >= 1 && n <= u.PartCount && !u.Parts.ContainsKey(n))
                        .Select(n => new { partNumber = n, url = new Uri(Base, $"storage/parts/{u.Id}/{n}") }),
                });
            }
        });

        app.MapPut("/storage/parts/{id:guid}/{n:int}", async (HttpContext c, Guid id, int n) =>
        {
            using var ms = new MemoryStream();
            await c.Request.Body.CopyToAsync(ms);
            var bytes = ms.ToArray();
            lock (gate)
            {
                if (!uploads.TryGetValue(id, out var u) || u.State != "uploading" || n < 1 || n > u.PartCount) return Error(404, "not_found");
                var etag = $"\"{Hex(MD5.HashData(bytes))}\"";
                u.Parts[n] = (bytes, etag);
                c.Response.Headers.ETag = etag;
                return Results.Ok();
            }
        });

        app.MapPost("/v1/uploads/{id:guid}/complete", async (HttpContext c, Guid id) =>
        {
            if (Who(c) is not { } s) return Error(401, "unauthorized");
            var given = (await Body(c))["parts"]!.AsArray()
                .ToDictionary(p => (int)p!["partNumber"]!, p => (string?)p!["etag"]);
            lock (gate)
            {
                if (!uploads.TryGetValue(id, out var u) || u.Owner != s.Account) return Error(404, "not_found");
                if (u.State != "uploading") return Results.Json(Answer(u));
                if (Enumerable.Range(1, u.PartCount).Any(n => !u.Parts.TryGetValue(n, out var p) || given.GetValueOrDefault(n) != p.ETag))
                    return Error(400, "parts_missing");
                var bytes = Enumerable.Range(1, u.PartCount).SelectMany(n => u.Parts[n].Bytes).ToArray();
                if (bytes.Length != u.Size || Hex(SHA256.HashData(bytes)) != u.Sha)
                {
                    // A wrong sum spends the upload: the next try starts a new one.
                    uploads.Remove(id);
                    return Error(422, "sha256_mismatch");
                }
                blobs[u.Sha] = bytes;
                u.Parts.Clear();
                Land(u);
                u.State = "done";
                return Results.Json(Answer(u));
            }
        });

        app.MapPost("/v1/uploads/{id:guid}/abort", (HttpContext c, Guid id) =>
        {
            if (Who(c) is not { } s) return Error(401, "unauthorized");
            lock (gate)
                return uploads.TryGetValue(id, out var u) && u.Owner == s.Account && u.State == "uploading" && uploads.Remove(id)
                    ? Results.NoContent() : Error(404, "not_found");
        });

        app.MapGet("/v1/me", (HttpContext c) =>
        {
            if (Who(c) is not { } s) return Error(401, "unauthorized");
            lock (gate)
            {
                var a = accounts.First(a => a.Id == s.Account);
                return Results.Json(new { usedBytes = Used(a.Id), limitBytes = a.Limit, plan = a.Plan, planUntil = a.PlanUntil });
            }
        });

        app.MapGet("/v1/profile", (HttpContext c) =>
        {
            if (Who(c) is not { } s) return Error(401, "unauthorized");
            lock (gate)
            {
                var a = accounts.First(a => a.Id == s.Account);
                return Results.Json(new { firstName = a.First, lastName = a.Last, phone = a.Phone, email = a.Email, hasAvatar = true });
            }
        });

        app.MapGet("/v1/profile/avatar", (HttpContext c) =>
            Who(c) is null ? Error(401, "unauthorized") : Results.Stream(Resource("avatar.jpg"), "image/jpeg"));

        app.MapGet("/changes.json", () => Results.Stream(Resource("changes.json"), "application/json"));

        app.MapPost("/v1/shares", async (HttpContext c) =>
        {
            if (Who(c) is not { } s) return Error(401, "unauthorized");
            var b = await Body(c);
            var ids = b["nodeIds"] is JsonArray many ? many.Select(x => (Guid)x!).ToList() : [(Guid)b["nodeId"]!];
            var days = (int?)b["days"];
            lock (gate)
            {
                if (ids.Count > 500) return Error(400, "too_many_files");
                if (ids.Any(id => Mine(s, id) is null)) return Error(404, "not_found");
                var key = Random();
                shares[key] = ids;
                return Results.Json(new { url = new Uri(Base, "s/" + key), expiresAt = days is { } d ? DateTimeOffset.UtcNow.AddDays(d) : (DateTimeOffset?)null });
            }
        });

        // What a share link opens: one file's bytes, or the names in an album.
        app.MapGet("/s/{key}", (string key) =>
        {
            lock (gate)
            {
                if (!shares.TryGetValue(key, out var ids)) return Error(404, "not_found");
                var shared = ids.Select(id => nodes[id]).Where(n => !n.Trashed).ToList();
                return shared.Count == 1 && ids.Count == 1
                    ? Results.File(blobs[shared[0].Last.Sha], "application/octet-stream", shared[0].Name)
                    : Results.Text(string.Join("\n", shared.Select(n => n.Name)));
            }
        });

        app.MapPost("/v1/transfer/receivers", async (HttpContext c) =>
        {
            if (Who(c) is not { } s) return Error(401, "unauthorized");
            var b = await Body(c);
            var secret = B64(RandomNumberGenerator.GetBytes(32));
            var r = new Receiver(Guid.NewGuid(), s.Account, (string?)b["name"] ?? "", (string?)b["certSha256"] ?? "", secret)
            {
                Addresses = b["addresses"]!.AsArray().Select(x => (string)x!).ToArray(), Port = (int)b["port"]!,
            };
            lock (gate) receivers[r.Id] = r;
            return Results.Json(new { receiverId = r.Id, secret });
        });

        app.MapPut("/v1/transfer/receivers/{id:guid}", async (HttpContext c, Guid id) =>
        {
            if (Who(c) is not { } s) return Error(401, "unauthorized");
            var b = await Body(c);
            lock (gate)
            {
                if (!receivers.TryGetValue(id, out var r) || r.Owner != s.Account) return Error(404, "not_found");
                r.Addresses = b["addresses"]!.AsArray().Select(x => (string)x!).ToArray();
                r.Port = (int)b["port"]!;
                return Results.NoContent();
            }
        });

        app.MapDelete("/v1/transfer/receivers/{id:guid}", (HttpContext c, Guid id) =>
        {
            if (Who(c) is not { } s) return Error(401, "unauthorized");
            lock (gate)
                return receivers.TryGetValue(id, out var r) && r.Owner == s.Account && receivers.Remove(id)
                    ? Results.NoContent() : Error(404, "not_found");
        });

        // For the phone: the account's receivers, and a ticket for one of them.
        app.MapGet("/v1/transfer/receivers", (HttpContext c) =>
        {
            if (Who(c) is not { } s) return Error(401, "unauthorized");
            lock (gate)
                return Results.Json(receivers.Values.Where(r => r.Owner == s.Account)
                    .Select(r => new { receiverId = r.Id, name = r.Name, certSha256 = r.Cert, addresses = r.Addresses, port = r.Port }).ToList());
        });

        app.MapPost("/v1/transfer/tickets", async (HttpContext c) =>
        {
            if (Who(c) is not { } s) return Error(401, "unauthorized");
            var b = await Body(c);
            lock (gate)
            {
                if (!receivers.TryGetValue((Guid)b["receiverId"]!, out var r) || r.Owner != s.Account) return Error(404, "not_found");
                var body = B64(JsonSerializer.SerializeToUtf8Bytes(new
                {
                    r = r.Id, u = s.Account, exp = DateTimeOffset.UtcNow.AddMinutes(30).ToUnixTimeSeconds(),
                    d = (string?)b["deviceId"], n = (string?)b["deviceName"],
                }));
                var secret = Convert.FromBase64String(r.Secret.Replace('-', '+').Replace('_', '/').PadRight((r.Secret.Length + 3) / 4 * 4, '='));
                var mac = B64(HMACSHA256.HashData(secret, Encoding.ASCII.GetBytes("v1." + body)));
                return Results.Json(new { ticket = $"v1.{body}.{mac}" });
            }
        });
    }

    private static Stream Resource(string name) =>
        typeof(Cloud).Assembly.GetManifestResourceStream(name) ?? throw new FileNotFoundException(name);
}
