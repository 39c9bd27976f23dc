/*
 * Wraps the upload server's HTTP API used for sync: sign-in, listing cloud files, multipart
 * uploads, node edits, share links, transfer receivers and the profile. Almost every call goes
 * through WithSession, which ensures an access token exists, runs Send, and on a 401 refreshes
 * once and retries. Send builds the request, and Parse turns every response into a JsonElement or
 * an ApiException carrying the HTTP status and the server's error code. The access token lives
 * only in memory in the access field, while the refresh token goes through the session store.
 * Refreshes are serialized by a semaphore so that concurrent 401s cause a single refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PriteTro;

/// <summary>Обёртка над HTTP API сервера загрузки для синхронизации.</summary>
public sealed class CloudApi
{
    /// <summary>
    /// Page size for the media listing; a page shorter than this ends the paging loop in AllFiles.
    /// </summary>
    private const int PageSize = 500;

    /// <summary>
    /// Always ends with '/' (CheckServer guarantees it), so relative paths in At are appended
    /// instead of replacing the last segment.
    /// </summary>
    private readonly Uri server;
    private readonly HttpClient http;
    private readonly ISessionStore store;
    private readonly Refresher refresher;
    /// <summary>
    /// Allows only one refresh at a time; see Refresh.
    /// </summary>
    private readonly SemaphoreSlim refreshing = new(1, 1);
    /// <summary>
    /// Current access token, held only in memory; null until sign-in or the first refresh, and
    /// again after a 401 on refresh or after sign-out.
    /// </summary>
    private string? access;

    public CloudApi(string serverUrl, ISessionStore store, HttpMessageHandler? handler = null, Func<int, CancellationToken, Task>? pause = null)
    {
        server = CheckServer(serverUrl);
        this.store = store;
        // A handler passed in is not disposed together with the client; only the default handler
        // is owned. With automatic redirects off, a 3xx is not a success, so Parse throws an
        // ApiException with that status.
        http = new HttpClient(handler ?? new SocketsHttpHandler { AllowAutoRedirect = false }, handler == null)
        {
            Timeout = TimeSpan.FromMinutes(2),
        };
        // PostRefresh is the network step that the refresher calls; the refresher's result
        // supplies the new access token in Refresh.
        refresher = new Refresher(store, PostRefresh, pause: pause);
    }

    /// <summary>
    /// Depends on the stored refresh token, not on the in-memory access token.
    /// </summary>
    public bool SignedIn => store.Token != null;
    public Uri Server => server;

    /// <summary>Проверяет адрес сервера: зашифрованное соединение или собственный компьютер.</summary>
    public static Uri CheckServer(string url)
    {
        if (!Uri.TryCreate(url.TrimEnd('/') + "/", UriKind.Absolute, out var u) || !IsSafe(u))
        {
            throw new ArgumentException("the server address must start with https://");
        }

        return u;
    }

    public static bool IsSafe(Uri u) => u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback);

    /// <summary>
    /// Paths must be relative and have no leading slash, or they would replace the base path.
    /// </summary>
    private Uri At(string path) => new(server, path);

    // ------------------------------------------------------------------ вход

    public async Task Login(string account, string password, string device, CancellationToken ct)
    {
        // An account containing '@' is sent as "email", anything else as "phone", trimmed in both
        // cases.
        var body = new Dictionary<string, string>
        {
            [account.Contains('@') ? "email" : "phone"] = account.Trim(),
            ["password"] = password,
            ["deviceName"] = device,
        };
        using var r = await http.PostAsJsonAsync(At("v1/auth/login"), body, ct);
        // Parse throws on a failed login, so nothing is stored and the old state stays as it was.
        var answer = await Parse(r, ct);
        // The refresh token is handed to the store before the access token is set in memory.
        store.Rotated(answer.GetProperty("refreshToken").GetString()!);
        access = answer.GetProperty("accessToken").GetString();
    }

    /// <summary>Выход: автовход выключается. Запись забывается независимо от ответа сервера.</summary>
    public async Task SignOut(CancellationToken ct)
    {
        try
        {
            // If access is null, WithSession first refreshes, so a failed refresh also ends up in
            // the catch below.
            await WithSession(c => Send(HttpMethod.Post, "v1/auth/logout", c), ct);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // Only API, transport and timeout errors are swallowed; any other exception
            // propagates, and the local clear below does not run.
            Log.Info("Выход: сервер не ответил, сессия забыта только на этом компьютере");
        }

        // Memory and store are cleared after the server call, whether or not the server confirmed
        // it.
        access = null;
        store.Clear();
    }

    // ------------------------------------------------------------ список и чтение

    /// <summary>Все файлы облака, последняя версия каждого. scope: "active" — без удалённых в корзину.</summary>
    public async Task<IReadOnlyList<CloudFile>> AllFiles(CancellationToken ct, string? scope = null)
    {
        // Keyed by node, so a node that appears in several rows or pages keeps its last-read row.
        var found = new Dictionary<Guid, CloudFile>();
        for (var offset = 0; ; offset += PageSize)
        {
            var page = await WithSession(c => Send(HttpMethod.Get,
                $"v1/media?limit={PageSize}&offset={offset}{(scope == null ? "" : $"&scope={scope}")}", c), ct);
            // Rows skipped by Read still count here, so paging depends only on what the server
            // returned. For 1200 rows the offsets are 0, 500 and 1000, and the third page of 200
            // ends the loop; for exactly 1000 rows a fourth, empty request ends it.
            var count = page.GetArrayLength();
            foreach (var row in page.EnumerateArray())
            {
                var file = Read(row);
                if (file != null)
                {
                    found[file.NodeId] = file;
                }
            }

            if (count < PageSize)
            {
                return [.. found.Values];
            }
        }
    }

    public async Task<CloudFile?> Node(Guid nodeId, CancellationToken ct)
    {
        try
        {
            var j = await WithSession(c => Send(HttpMethod.Get, $"v1/nodes/{nodeId}", c), ct);
            // Can also return null when the server's row fails validation in Read.
            return Read(j);
        }
        catch (ApiException e) when (e.Status == 404)
        {
            return null;
        }
    }

    /// <summary>Временная ссылка на данные версии. null — версии больше нет (404).</summary>
    public async Task<DownloadLink?> Link(Guid versionId, CancellationToken ct)
    {
        JsonElement j;
        try
        {
            j = await WithSession(c => Send(HttpMethod.Get, $"v1/versions/{versionId}/download", c), ct);
        }
        catch (ApiException e) when (e.Status == 404)
        {
            return null;
        }

        // The URL must be absolute and https (or loopback http); the checksum and size are
        // returned so the caller can check the downloaded data.
        var url = new Uri(j.GetProperty("url").GetString()!);
        if (!IsSafe(url))
        {
            throw new InvalidDataException("the storage link is not encrypted");
        }

        return new DownloadLink(url, j.GetProperty("sha256").GetString()!, j.GetProperty("size").GetInt64());
    }

    // ------------------------------------------------------------- загрузка

    public async Task<UploadAnswer> StartUpload(string key, string name, long size, string sha256, string? mime, string folder, Guid? target, CancellationToken ct)
    {
        // "sync" is always true; mime and nodeId are added only when given, so the server sees
        // them missing instead of as null.
        var body = new Dictionary<string, object?>
        {
            ["name"] = name, ["size"] = size, ["sha256"] = sha256, ["folder"] = folder, ["sync"] = true,
        };
        if (mime != null)
        {
            body["mime"] = mime;
        }

        if (target is { } id)
        {
            body["nodeId"] = id;
        }

        // Key is sent as the Idempotency-Key header, so a repeated start with the same key can be
        // recognized by the server; no other call sends one.
        var j = await WithSession(c => Send(HttpMethod.Post, "v1/uploads", c, body, key), ct);
        return Upload(j);
    }

    /// <summary>Where an upload stands. null — the server no longer knows it (404).</summary>
    public async Task<UploadAnswer?> UploadStatus(Guid id, CancellationToken ct)
    {
        try
        {
            var j = await WithSession(c => Send(HttpMethod.Get, $"v1/uploads/{id}", c), ct);
            return Upload(j);
        }
        catch (ApiException e) when (e.Status == 404)
        {
            return null;
        }
    }

    public async Task<(Dictionary<int, string> Uploaded, Dictionary<int, Uri> Urls)> PartLinks(Guid id, int[] parts, CancellationToken ct)
    {
        // The answer lists parts already stored, with their etags, and signed URLs for the
        // requested parts; both are keyed by part number.
        var j = await WithSession(c => Send(HttpMethod.Post, $"v1/uploads/{id}/urls", c, new { parts }), ct);
        var uploaded = j.GetProperty("uploaded").EnumerateArray()
            .ToDictionary(p => p.GetProperty("partNumber").GetInt32(), p => p.GetProperty("etag").GetString()!);
        var urls = new Dictionary<int, Uri>();
        foreach (var p in j.GetProperty("parts").EnumerateArray())
        {
            var u = new Uri(p.GetProperty("url").GetString()!);
            // A single unsafe part URL rejects the whole answer, including parts that were already
            // read.
            if (!IsSafe(u))
            {
                throw new InvalidDataException("the storage link is not encrypted");
            }

            urls[p.GetProperty("partNumber").GetInt32()] = u;
        }

        return (uploaded, urls);
    }

    public async Task<UploadAnswer> Complete(Guid id, IEnumerable<(int Number, string ETag)> parts, CancellationToken ct)
    {
        // Each (Number, ETag) pair is sent as { partNumber, etag }; the answer is read like the
        // one from StartUpload.
        var j = await WithSession(c => Send(HttpMethod.Post, $"v1/uploads/{id}/complete", c,
            new { parts = parts.Select(p => new { partNumber = p.Number, etag = p.ETag }) }), ct);
        return Upload(j);
    }

    public async Task Abort(Guid id, CancellationToken ct)
    {
        try
        {
            await WithSession(c => Send(HttpMethod.Post, $"v1/uploads/{id}/abort", c, new { }), ct);
        }
        catch (ApiException e) when (e.Status is 404 or 409)
        {
        }
    }

    // --------------------------------------------------- дерево на сервере

    /// <summary>Переименование или перенос узла. false — узла больше нет (404).</summary>
    public async Task<bool> Rename(Guid nodeId, string name, string folder, CancellationToken ct)
    {
        try
        {
            await WithSession(c => Send(HttpMethod.Patch, $"v1/nodes/{nodeId}", c, new { name, folder }), ct);
            return true;
        }
        catch (ApiException e) when (e.Status == 404)
        {
            return false;
        }
    }

    /// <summary>Файл появился на ПК — пометка поставлена, новой версии нет. 404 — узел удалён другим ПК только что.</summary>
    public async Task MarkOnPc(Guid nodeId, CancellationToken ct)
    {
        try
        {
            await WithSession(c => Send(HttpMethod.Post, $"v1/nodes/{nodeId}/pc", c, new { }), ct);
        }
        catch (ApiException e) when (e.Status == 404)
        {
            // The node vanished on the server, so the mark is turned into a trash call; Trash
            // itself ignores a 404.
            await Trash(nodeId, ct);
        }
    }

    public async Task Trash(Guid nodeId, CancellationToken ct)
    {
        try
        {
            await WithSession(c => Send(HttpMethod.Post, $"v1/nodes/{nodeId}/trash", c, new { }), ct);
        }
        catch (ApiException e) when (e.Status == 404)
        {
        }
    }

    /// <summary>Идентификатор аккаунта из токена доступа.</summary>
    public async Task<Guid> AccountId(CancellationToken ct)
    {
        // The token has to exist before it can be read, so a refresh is forced when there is none.
        if (access == null)
        {
            await Refresh(null, ct);
        }

        try
        {
            // Takes the JWT payload (second dot-separated part) and converts base64url to standard
            // base64.
            var part = access!.Split('.')[1].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four: length 22 gives (4 - 2) % 4 = 2 '=' characters, length
            // 24 gives (4 - 0) % 4 = 0.
            part = part.PadRight(part.Length + (4 - part.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(part));
            // The "sub" claim must be a GUID string; any parse failure becomes ApiException 502
            // "bad_token" below.
            return doc.RootElement.GetProperty("sub").GetGuid();
        }
        catch (Exception e) when (e is IndexOutOfRangeException or FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new ApiException(502, "bad_token");
        }
    }

    /// <summary>Своё хранилище: занято, предел и тариф из аккаунта.</summary>
    public async Task<Space> Space(CancellationToken ct)
    {
        var j = await WithSession(c => Send(HttpMethod.Get, "v1/me", c), ct);
        // usedBytes is required; limitBytes must be present but may be null (no limit); plan and
        // planUntil may be absent or non-string and then read as null.
        return new Space(
            j.GetProperty("usedBytes").GetInt64(),
            j.GetProperty("limitBytes").ValueKind == JsonValueKind.Number ? j.GetProperty("limitBytes").GetInt64() : null,
            j.TryGetProperty("plan", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null,
            j.TryGetProperty("planUntil", out var until) && until.ValueKind == JsonValueKind.String ? until.GetDateTimeOffset() : null);
    }

    // --------------------------------------------- передача на ПК-получатель

    /// <summary>Регистрирует ПК-получатель: имя, отпечаток сертификата, адреса и порт. Ответ — идентификатор и секрет.</summary>
    public async Task<(Guid Id, string Secret)> RegisterReceiver(string name, string certSha256, string[] addresses, int port, CancellationToken ct)
    {
        var j = await WithSession(c => Send(HttpMethod.Post, "v1/transfer/receivers", c,
            new { name, certSha256, addresses, port }), ct);
        // A null secret is reported as a bad answer rather than returned.
        return (j.GetProperty("receiverId").GetGuid(),
                j.GetProperty("secret").GetString() ?? throw new ApiException(502, "bad_answer"));
    }

    /// <summary>Обновляет адреса и порт приёмника. false — приёмника нет или он не мой.</summary>
    public async Task<bool> UpdateReceiver(Guid id, string[] addresses, int port, CancellationToken ct)
    {
        try
        {
            await WithSession(c => Send(HttpMethod.Put, $"v1/transfer/receivers/{id}", c,
                new { addresses, port }), ct);
            return true;
        }
        catch (ApiException e) when (e.Status == 404)
        {
            return false;
        }
    }

    public async Task RemoveReceiver(Guid id, CancellationToken ct)
    {
        try
        {
            await WithSession(c => Send(HttpMethod.Delete, $"v1/transfer/receivers/{id}", c), ct);
        }
        catch (ApiException e) when (e.Status == 404)
        {
        }
    }

    /// <summary>Ссылка на файл и дата её исчезновения.</summary>
    public async Task<(Uri Url, DateTimeOffset? Expires)> Share(Guid nodeId, int? days, CancellationToken ct)
    {
        var j = await WithSession(c => Send(HttpMethod.Post, "v1/shares", c, new { nodeId, days }), ct);
        // The share URL must be absolute and pass IsSafe; otherwise the answer is reported as 502
        // "bad_answer".
        if (!Uri.TryCreate(j.GetProperty("url").GetString(), UriKind.Absolute, out var url) || !IsSafe(url))
        {
            throw new ApiException(502, "bad_answer");
        }

        // expiresAt is optional; if it is missing or not a string, the link has no expiry date.
        return (url, j.TryGetProperty("expiresAt", out var e) && e.ValueKind == JsonValueKind.String ? e.GetDateTimeOffset() : null);
    }

    /// <summary>Ссылка на выбранные файлы.</summary>
    public async Task<(Uri Url, DateTimeOffset? Expires)> ShareAlbum(IReadOnlyList<Guid> nodeIds, string? title, int? days, CancellationToken ct)
    {
        // A blank or whitespace title is sent as null, any other title trimmed; the same endpoint
        // as Share, with nodeIds instead of nodeId.
        var j = await WithSession(c => Send(HttpMethod.Post, "v1/shares", c,
            new { nodeIds, title = string.IsNullOrWhiteSpace(title) ? null : title.Trim(), days }), ct);
        if (!Uri.TryCreate(j.GetProperty("url").GetString(), UriKind.Absolute, out var url) || !IsSafe(url))
        {
            throw new ApiException(502, "bad_answer");
        }

        return (url, j.TryGetProperty("expiresAt", out var e) && e.ValueKind == JsonValueKind.String ? e.GetDateTimeOffset() : null);
    }

    // --------------------------------------------------------------- профиль

    public async Task<Person> Profile(CancellationToken ct)
    {
        var f = await WithSession(c => Send(HttpMethod.Get, "v1/profile", c), ct);
        // Missing or non-string fields read as null.
        string? s(string name) => f.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        return new Person(s("firstName"), s("lastName"), s("phone"), s("email"),
            f.TryGetProperty("hasAvatar", out var a) && a.ValueKind == JsonValueKind.True);
    }

    public async Task<byte[]?> Avatar(CancellationToken ct)
    {
        try
        {
            // Built by hand because the body is image bytes, not JSON; the token is read inside
            // the lambda, so the retry after a 401 uses the refreshed one.
            return await WithSession(async c =>
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, At("v1/profile/avatar"));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
                using var r = await http.SendAsync(request, c);
                if (!r.IsSuccessStatusCode)
                {
                    // Used only for its throw: it turns the failure into an ApiException with the
                    // server's code, so a 404 becomes null below.
                    await Parse(r, c);
                }

                // Anything other than image/jpeg, including a missing content type, is rejected.
                if (r.Content.Headers.ContentType?.MediaType != "image/jpeg")
                {
                    throw new ApiException(502, "bad_answer");
                }

                return await r.Content.ReadAsByteArrayAsync(c);
            }, ct);
        }
        catch (ApiException e) when (e.Status == 404)
        {
            return null;
        }
    }

    private static UploadAnswer Upload(JsonElement j)
    {
        // Reads an optional GUID: a missing field or non-string value gives null.
        Guid? I(string n) => j.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetGuid() : null;
        // mode, state, partSize and partCount are required; a missing property throws
        // KeyNotFoundException to the caller.
        return new UploadAnswer(I("uploadId"),
            j.GetProperty("mode").GetString() ?? "",
            j.GetProperty("state").GetString() ?? "",
            j.GetProperty("partSize").GetInt64(),
            j.GetProperty("partCount").GetInt32(),
            I("nodeId"), I("versionId"));
    }

    private static CloudFile? Read(JsonElement r)
    {
        try
        {
            // Строка из сети с неверной суммой или размером пропускается.
            var sha = r.GetProperty("sha256").GetString() ?? "";
            var size = r.GetProperty("size").GetInt64();
            // Exactly 64 hex digits and a non-negative size are required; the hash is lowercased
            // below so comparisons do not depend on case.
            if (sha.Length != 64 || !sha.All(Uri.IsHexDigit) || size < 0)
            {
                Log.Info("Строка списка с неверной суммой или размером пропущена");
                return null;
            }

            var captured = r.TryGetProperty("capturedAt", out var c) && c.ValueKind == JsonValueKind.String
                ? c.GetDateTimeOffset()
                : (DateTimeOffset?)null;
            // A missing or non-string folder becomes an empty string.
            var folder = r.TryGetProperty("folder", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString()! : "";
            return new CloudFile(r.GetProperty("nodeId").GetGuid(), r.GetProperty("versionId").GetGuid(),
                r.GetProperty("name").GetString() ?? "", size, sha.ToLowerInvariant(), captured,
                r.GetProperty("createdAt").GetDateTimeOffset(), folder);
        }
        catch (Exception e) when (e is KeyNotFoundException or FormatException or InvalidOperationException)
        {
            Log.Info("Строка списка не прочитана и пропущена");
            return null;
        }
    }

    // ---------------------------------------------- общая часть: токены и вызовы

    private async Task<JsonElement> PostRefresh(string token, string operationId, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The refresh call is cut off after 15 seconds even if the caller's token allows longer;
        // the caller's cancellation still applies.
        limit.CancelAfter(TimeSpan.FromSeconds(15));
        using var r = await http.PostAsJsonAsync(At("v1/auth/refresh"), new { refreshToken = token, operationId }, limit.Token);
        return await Parse(r, limit.Token);
    }

    private async Task Refresh(string? stale, CancellationToken ct)
    {
        await refreshing.WaitAsync(ct);
        try
        {
            // stale is the token the caller saw fail (or null). If another caller has already
            // replaced it while this one waited for the semaphore, no second refresh is run.
            // Example: two calls get 401 with token A; the first refreshes to B, the second sees B
            // != A and returns to retry with B.
            if (access != stale)
            {
                return;
            }

            try
            {
                var j = await refresher.Run(ct);
                access = j.GetProperty("accessToken").GetString();
            }
            catch (ApiException e) when (e.Status == 401)
            {
                // Сессия отозвана: токен доступа больше не годится.
                access = null;
                // The 401 is rethrown so that WithSession, SignOut and AccountId see that the
                // session has ended.
                throw;
            }
        }
        finally
        {
            refreshing.Release();
        }
    }

    private async Task<T> WithSession<T>(Func<CancellationToken, Task<T>> call, CancellationToken ct)
    {
        if (access == null)
        {
            await Refresh(null, ct);
        }

        // The token used for this attempt is remembered so that Refresh can tell whether someone
        // else has already renewed it.
        var used = access;
        try
        {
            return await call(ct);
        }
        catch (ApiException e) when (e.Status == 401)
        {
            // Only one retry; a second 401 (or a 401 from the refresh) reaches the caller.
            await Refresh(used, ct);
            return await call(ct);
        }
    }

    private async Task<JsonElement> Send(HttpMethod method, string path, CancellationToken ct, object? body = null, string? idempotencyKey = null)
    {
        using var request = new HttpRequestMessage(method, At(path));
        // The token is read when the request is built, so a retry after a refresh sends the new
        // token.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        if (idempotencyKey != null)
        {
            request.Headers.Add("Idempotency-Key", idempotencyKey);
        }

        if (body != null)
        {
            request.Content = JsonContent.Create(body);
        }

        using var r = await http.SendAsync(request, ct);
        return await Parse(r, ct);
    }

    private static async Task<JsonElement> Parse(HttpResponseMessage r, CancellationToken ct)
    {
        // The body is read before the status check because the error code comes from it.
        var text = await r.Content.ReadAsStringAsync(ct);
        if (!r.IsSuccessStatusCode)
        {
            var code = "server_error";
            try
            {
                // Error bodies that are not JSON, have no "code" or have a non-string "code" keep
                // "server_error".
                code = JsonDocument.Parse(text).RootElement.GetProperty("code").GetString() ?? code;
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
            {
            }

            // The HTTP status is kept in the exception, and callers filter on it (404, 409, 401).
            throw new ApiException((int)r.StatusCode, code);
        }

        if (r.StatusCode == HttpStatusCode.NoContent || text.Length == 0)
        {
            // An empty answer is returned as an empty object, so callers that ignore the result
            // need no special case.
            return JsonDocument.Parse("{}").RootElement;
        }

        try
        {
            return JsonDocument.Parse(text).RootElement;
        }
        catch (JsonException)
        {
            // A success status with a body that is not JSON is reported as 502 "bad_answer".
            throw new ApiException(502, "bad_answer");
        }
    }
}
