using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PriteTro.Transfer;

/// <summary>
/// The computer side of the Wi-Fi transfer: a small HTTPS server that waits for a phone to send
/// something. The phone does all the talking - it asks to send a batch, waits while the person is
/// asked whether to take it, and then sends the files one after the other.
/// </summary>
public sealed partial class Receiver : IAsyncDisposable
{
    /// <summary>The port tried first; up to 49 above it while that one is taken.</summary>
    public const int UsualPort = 52_580;

    /// <summary>
    /// The most files one batch may list; a longer list is refused before anything is kept.
    /// </summary>
    public const int MaxFiles = 1000;
    /// <summary>The most one batch may carry.</summary>
    public const long MaxBatch = 50_000_000_000L;

    /// <summary>Kept free beyond whatever the batch itself takes, so that receiving it does not fill the drive.</summary>
    private const long Reserve = 200_000_000L;

    private readonly System.Security.Cryptography.X509Certificates.X509Certificate2 certificate;
    private readonly Func<ReceiverKeys.Registration?> registration;
    private readonly KnownPhones phones;
    /// <summary>
    /// Every batch this run knows, by id. It is shared between requests, so it is read and changed
    /// only under its own lock.
    /// </summary>
    private readonly Dictionary<Guid, Batch> batches = [];
    private readonly string folder;
    private readonly string name;
    /// <summary>
    /// The clock used for tickets, expiry and pruning. Tests can pass their own clock, and
    /// otherwise it is UTC now.
    /// </summary>
    private readonly Func<DateTimeOffset> now;
    private WebApplication? app;

    /// <summary>A phone this computer does not know asks to send a batch; the person answers through <see cref="Decide"/>.</summary>
    public event Action<Batch>? Asking;

    /// <summary>Every file in a batch has arrived and been checked.</summary>
    public event Action<Batch>? Finished;

    /// <summary>The port actually listened on - the wished one, or one up to 49 above it while that is taken.</summary>
    public int Port { get; private set; }

    public string Folder => folder;

    public Receiver(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate,
        Func<ReceiverKeys.Registration?> registration, KnownPhones phones, string folder, string name,
        Func<DateTimeOffset>? now = null)
    {
        this.certificate = certificate;
        this.registration = registration;
        this.phones = phones;
        this.folder = folder;
        this.name = name;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Starts listening and returns the port, which is the <paramref name="wished"/> one if it is
    /// free.
    /// </summary>
    /// <param name="onlyThisComputer">True to listen on loopback only.</param>
    public async Task<int> Start(int wished = UsualPort, bool onlyThisComputer = false)
    {
        Directory.CreateDirectory(folder);
        // This runs before listening starts, so no upload can be writing into a part that is being
        // deleted here.
        RemoveOldParts();
        IOException? last = null;
        // Fifty ports are tried in all. With the usual port these are 52580 through 52629.
        for (var port = wished; port < wished + 50; port++)
        {
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
                { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders(); // the app has its own log
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.AddServerHeader = false; // a header that names the framework is just a banner for an attacker to find
                // Receive reads the body no further than the file's declared size, so the size
                // check there does the work of this limit.
                k.Limits.MaxRequestBodySize = null; // a file is the body; the limit that matters is on the stream below
                k.Limits.MaxConcurrentConnections = 32;
                Action<Microsoft.AspNetCore.Server.Kestrel.Core.ListenOptions> https = o =>
                    o.UseHttps(certificate, h => h.SslProtocols = System.Security.Authentication.SslProtocols.Tls12 |
                                                                 System.Security.Authentication.SslProtocols.Tls13);
                // The one-computer self-test listens on loopback only.
                if (onlyThisComputer) k.ListenLocalhost(port, https);
                else k.ListenAnyIP(port, https);
            });
            var candidate = builder.Build();
            Map(candidate);
            try
            {
                // A port that is already taken fails here with an IOException. The candidate is
                // then disposed and the next port is tried.
                await candidate.StartAsync();
                app = candidate;
                Port = port;
                return port;
            }
            catch (IOException error)
            {
                last = error;
                await candidate.DisposeAsync();
            }
        }
        // This is reached only when every port has failed, and the last failure is the one
        // rethrown.
        throw last ?? new IOException("no free port");
    }

    public async ValueTask DisposeAsync()
    {
        if (app is { } a)
        {
            // The field is cleared before stopping, so a second dispose finds nothing and returns
            // at once.
            app = null;
            try { await a.StopAsync(TimeSpan.FromSeconds(3)); }
            // Kestrel cancels its own request-processing tasks while stopping so that nothing lingers,
            // and that cancellation is this end working as intended - there is nothing to wait for and
            // nothing for the caller to handle.
            catch (OperationCanceledException) { }
            await a.DisposeAsync();
        }
    }

    /// <summary>The person answered for this batch. A no marks it so the phone is told.</summary>
    public void Decide(Guid batchId, bool accept)
    {
        Batch? batch;
        // The dictionary lock is held only for the lookup. The batch's state is then changed under
        // the batch's own lock, so the two locks are never held together.
        lock (batches) batches.TryGetValue(batchId, out batch);
        if (batch is null) return;
        lock (batch)
        {
            // Only a waiting batch can be decided. A late answer after expiry, or a second answer,
            // changes nothing.
            if (batch.State != State.Waiting) return;
            batch.State = accept ? State.Accepted : State.Declined;
        }
        // An accepted phone is remembered, so its later batches skip the question.
        if (accept) phones.Accept(batch.From);
        Log.Info(accept ? "Передача по Wi-Fi: принято с телефона «" + batch.From.Name + "»"
            : "Передача по Wi-Fi: отклонено, телефон «" + batch.From.Name + "»");
    }

    // ---- the server ------------------------------------------------------------------

    private void Map(WebApplication a)
    {
        // A request from anywhere but the home network is closed before any of it reaches a route.
        a.Use(async (c, next) =>
        {
            var ip = c.Connection.RemoteIpAddress;
            // Aborting drops the connection without sending any reply.
            if (ip is null || !HomeNetwork.IsHome(ip)) c.Abort();
            else await next();
        });

        // What the server is, asked before any ticket.
        a.MapGet("/udt/v1/hello", () => registration() is not { } reg
            ? Error(503, "not_registered", "the computer is not registered yet")
            : Results.Json(new { receiverId = reg.ReceiverId, name, version = 1 }));

        // A batch: what the person is offered. The phone sends the list (what each file is and how
        // many bytes); the answer is a batch id and where it stands. The ticket proves the sender.
        a.MapPost("/udt/v1/batches", async (HttpContext c) =>
        {
            var sender = Who(c);
            if (sender is null) return Denied();

            // A missing Content-Length counts as 0 here. A chunked list is then limited only by
            // deserialization.
            if ((c.Request.ContentLength ?? 0) > 1_000_000) return Error(413, "too_large", "the list is too big");
            BatchRequest? request;
            try { request = await JsonSerializer.DeserializeAsync<BatchRequest>(c.Request.Body, Json, c.RequestAborted); }
            catch (JsonException) { return Error(400, "files_invalid", "a list of files"); }
            var files = request?.Files;
            if (files is null or { Length: 0 } || files.Length > MaxFiles)
                return Error(400, "files_invalid", $"1 to {MaxFiles} files");
            // The SHA-256 must be 64 hex digits in either case. It is lowercased below so that it
            // compares with the computed sum.
            if (files.Any(f => string.IsNullOrWhiteSpace(f.Name) || f.Name.Length > 255 || f.Size < 0 ||
                               f.Sha256 is not { Length: 64 } || !f.Sha256.All(Uri.IsHexDigit)))
                return Error(400, "files_invalid", "each file needs a name, a size and its SHA-256");

            var bytes = files.Sum(f => f.Size);
            if (bytes > MaxBatch) return Error(413, "too_large", "at most 50 GB at once");
            // For example, a 1 GB batch needs 1.2 GB free, because of the 200 MB reserve.
            if (Free() < bytes + Reserve) return Error(507, "disk_full", "not enough space on the computer");

            var id = Guid.NewGuid();
            // A part's name is built from the batch id and the file's index, so parts never
            // collide between batches. The leading dot matches the pattern RemoveOldParts deletes.
            var incoming = files
                .Select((f, i) => new Incoming(i, SafeNames.FileName(f.Name!), f.Size, f.Sha256!.ToLowerInvariant(),
                    Path.Combine(folder, $".{id:N}-{i}.udapart")))
                .ToList();
            // A known phone's batch is accepted at once, and only an unknown phone's batch raises
            // Asking.
            var batch = new Batch(id, sender, incoming) { State = phones.Knows(sender.DeviceId) ? State.Accepted : State.Waiting };
            lock (batches)
            {
                Prune();
                batches[id] = batch;
            }
            Log.Info($"Передача по Wi-Fi: телефон «{sender.Name}» отправляет файлов: {incoming.Count}");
            // The event is raised outside every lock, so a handler can call Decide straight away.
            if (batch.State == State.Waiting) Asking?.Invoke(batch);
            return Results.Json(new { id, state = Word(batch.State) });
        });

        // Where a batch stands, and how much of each file has already arrived.
        a.MapGet("/udt/v1/batches/{id:guid}", (HttpContext c, Guid id) =>
        {
            var from = Who(c);
            if (from is null) return Denied();
            // A batch is only found for the phone that created it. Another phone gets the same 404
            // as for an unknown id.
            var batch = Find(id, from);
            if (batch is null) return NoBatch();
            // Expiry is checked lazily, whenever the phone asks, since nothing else times a batch
            // out.
            Expire(batch);
            lock (batch)
                return Results.Json(new
                {
                    state = Word(batch.State), files = batch.Files.Select(f => new { received = f.Received, done = f.Done }),
                });
        });

        // One file: bytes from X-Offset on - the bytes this computer already has, so that a file cut
        // off a few megabytes in is taken up again where it was rather than sent all over.
        a.MapPut("/udt/v1/batches/{id:guid}/files/{index:int}", async (HttpContext c, Guid id, int index) =>
        {
            var from = Who(c);
            if (from is null) return Denied();
            var batch = Find(id, from);
            if (batch is null) return NoBatch();
            Expire(batch);
            State state;
            lock (batch) state = batch.State;
            if (state == State.Declined) return Error(410, "declined", "the person declined these files");
            if (state == State.Waiting) return Error(409, "not_accepted", "the person has not answered yet");
            // The index is checked only after the state. A declined or waiting batch answers with
            // its state first.
            if (index < 0 || index >= batch.Files.Count) return Error(404, "file_not_found", "no such file in the batch");

            var file = batch.Files[index];
            // A file that is already done answers as done, so a retried final upload is harmless.
            if (file.Done) return Results.Json(new { received = file.Received, done = true });
            if (!long.TryParse(c.Request.Headers["X-Offset"], out var offset) || offset < 0)
                return Error(400, "offset_invalid", "X-Offset is the bytes already sent");

            // With a wait of zero, a second concurrent upload of the same file gets 409 at once
            // instead of queuing.
            if (!await file.Busy.WaitAsync(0))
                return Results.Json(new { error = "busy", message = "this file is being received", received = file.Received },
                    statusCode: 409);
            try { return await Receive(c, batch, file, offset); }
            finally { file.Busy.Release(); }
        });
    }

    /// <summary>
    /// Writes the body onto the file from byte <paramref name="offset"/> on and checks it against the
    /// announced SHA-256 once the length has arrived. The length governs completion - reading to the
    /// file's declared size and no further - rather than whether the phone closed the stream.
    /// </summary>
    private async Task<IResult> Receive(HttpContext c, Batch batch, Incoming file, long offset)
    {
        // Whatever a part holds that is longer than the file has nothing left to do with it.
        file.Received = File.Exists(file.Part) ? new FileInfo(file.Part).Length : 0;
        // Received is re-read from disk on every attempt. The part's length is the single record
        // of progress.
        if (file.Received > file.Size)
        {
            File.Delete(file.Part);
            file.Received = 0;
        }
        // The phone must resume exactly where the part ends. The 409 reply carries the right
        // offset.
        if (offset != file.Received)
            return Results.Json(new { error = "offset_wrong", message = "send from the bytes the computer has",
                received = file.Received }, statusCode: 409);

        var tooMuch = false;
        try
        {
            await using var part = new FileStream(file.Part, FileMode.OpenOrCreate, FileAccess.Write,
                FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
            File.SetAttributes(file.Part, FileAttributes.Hidden); // a half-received file is not a file yet
            // This cuts off any stray bytes after the offset, which is the same as the part's
            // length here.
            part.SetLength(offset);
            part.Position = offset;

            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await c.Request.Body.ReadAsync(buffer, c.RequestAborted)) > 0)
            {
                var n = read;
                // Writing stops at the declared size. The bytes that fit are kept, and the excess
                // is answered with 413.
                var left = file.Size - file.Received;
                if (n > left)
                {
                    tooMuch = true;
                    n = (int)left;
                }
                await part.WriteAsync(buffer.AsMemory(0, n), c.RequestAborted);
                file.Received += n;
                if (tooMuch) break;
            }
            await part.FlushAsync();
        }
        // The phone cut the connection, the request was aborted or its body was broken - the part
        // keeps its length and the next attempt continues from it. A disk that fills mid-write is
        // not any of those; it is reported as a full disk instead.
        catch (Exception error) when ((error is OperationCanceledException or BadHttpRequestException or IOException)
                                      && !DiskFull(error))
        {
            file.Received = File.Exists(file.Part) ? new FileInfo(file.Part).Length : 0;
            return Results.Empty; // the phone is gone; nothing to answer
        }
        catch (IOException)
        {
            file.Received = File.Exists(file.Part) ? new FileInfo(file.Part).Length : 0;
            return Error(507, "disk_full", "not enough space on the computer");
        }
        if (tooMuch) return Results.Json(new { error = "too_large", message = "more bytes than the file's size",
            received = file.Received }, statusCode: 413);
        // A short body is not an error. The phone sends the rest in a later request from the new
        // offset.
        if (file.Received < file.Size) return Results.Json(new { received = file.Received, done = false });

        string sum;
        await using (var part = new FileStream(file.Part, FileMode.Open, FileAccess.Read,
                         FileShare.Read, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
        {
            // The whole part is hashed again from disk, so the check covers bytes from every
            // resumed attempt.
            sum = Convert.ToHexString(await SHA256.HashDataAsync(part)).ToLowerInvariant();
        }
        if (sum != file.Sha256)
        {
            // On a mismatch the part is deleted, because resuming a wrong prefix could never
            // produce the right sum.
            File.Delete(file.Part);
            file.Received = 0;
            Log.Info("Передача по Wi-Fi: «" + file.Name + "» пришёл с другой суммой SHA-256, " +
                     "будет отправлен заново");
            return Results.Json(new { error = "sha256_mismatch",
                message = "the file arrived different; send it again from 0", received = 0 },
                statusCode: 422);
        }

        // The hidden flag is cleared before the move, so the placed file is visible.
        File.SetAttributes(file.Part, FileAttributes.Normal);
        file.SavedAs = Place(file);
        // Done is set only after the move, so a failed move leaves the file unfinished.
        file.Done = true;
        Log.Info("Передача по Wi-Fi: получен «" + Path.GetFileName(file.SavedAs) + "»");

        bool all;
        // The batch lock is taken because other files of the same batch can finish concurrently.
        // The state becomes Done only once.
        lock (batch)
        {
            all = batch.Files.All(f => f.Done);
            if (all) batch.State = State.Done;
        }
        if (all) Finished?.Invoke(batch);
        return Results.Json(new { received = file.Received, done = true });
    }

    /// <summary>
    /// Moves the checked part to its place in the receiving folder - one higher under its own name
    /// if that name is taken, so that receiving never writes over what is there. The move itself is
    /// what takes the name: with overwrite off it is refused once somebody else holds the name.
    /// </summary>
    private string Place(Incoming file)
    {
        var stem = Path.GetFileNameWithoutExtension(file.Name);
        var ext = Path.GetExtension(file.Name);
        // Names run "a.jpg", then "a (2).jpg", "a (3).jpg" and so on. The loop ends only when a
        // move succeeds.
        for (var k = 1; ; k++)
        {
            var candidate = SafeNames.Inside(folder, k == 1 ? file.Name : $"{stem} ({k}){ext}");
            if (File.Exists(candidate) || Directory.Exists(candidate)) continue;
            try
            {
                File.Move(file.Part, candidate, overwrite: false);
                return candidate;
            }
            catch (IOException) when (File.Exists(candidate)) { } // taken in the instant between the check and the move
        }
    }

    // ---- helpers ---------------------------------------------------------------------

    private Sender? Who(HttpContext c)
    {
        var header = c.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Ticket ", StringComparison.Ordinal)) return null;
        if (registration() is not { } reg) return null;
        // A missing registration, or a header without the "Ticket " prefix, yields null, which
        // callers answer with 401.
        return Ticket.Check(header["Ticket ".Length..].Trim(), reg.SecretBytes, reg.ReceiverId, reg.UserId, now());
    }

    private Batch? Find(Guid id, Sender from)
    {
        lock (batches) return batches.TryGetValue(id, out var b) && b.From.DeviceId == from.DeviceId ? b : null;
    }

    /// <summary>Ten minutes of silence is enough of an answer.</summary>
    private void Expire(Batch b)
    {
        lock (b)
            if (b.State == State.Waiting && now() - b.Asked > AskFor) b.State = State.Declined;
    }

    /// <summary>Once there are 200 batches, those done, declined or older than a day are forgotten, with their parts.</summary>
    private void Prune()
    {
        // Pruning is called under the batches lock and happens only once the count reaches 200.
        if (batches.Count < 200) return;
        foreach (var old in batches.Values.Where(b => b.State is State.Done or State.Declined
                                                 || now() - b.Asked > TimeSpan.FromDays(1)).ToList())
        {
            batches.Remove(old.Id);
            // Parts of files that are done have already been moved, so only unfinished ones are
            // deleted.
            foreach (var f in old.Files.Where(f => !f.Done))
                try { File.Delete(f.Part); } catch (IOException) { }
        }
    }

    /// <summary>Parts left by a run that ended mid-file: half of a file is no file.</summary>
    private void RemoveOldParts()
    {
        foreach (var path in Directory.EnumerateFiles(folder, ".*.udapart"))
            try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private long Free()
    {
        // If free space cannot be read, the space check passes and the write itself decides.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace; }
        catch (Exception e) when (e is IOException or ArgumentException) { return long.MaxValue; } // a setting problem, not a full drive
    }

    /// <summary>
    /// ERROR_DISK_FULL and ERROR_HANDLE_DISK_FULL - the two HResults File writes report a full drive
    /// through. Anything else that raises an IOException mid-body is a broken upload, resumed later.
    /// </summary>
    private static bool DiskFull(Exception e) => e is IOException { HResult: unchecked((int)0x80070070) or unchecked((int)0x80070027) };

    /// <summary>
    /// Any state not listed, which means Done, maps to "done".
    /// </summary>
    private static string Word(State state) => state switch
    {
        State.Waiting => "waiting", State.Accepted => "accepted", State.Declined => "declined", _ => "done",
    };

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = code, message }, statusCode: status);

    private static IResult Denied() =>
        Error(401, "ticket_invalid", "the ticket is not for this computer or has run out");

    private static IResult NoBatch() => Error(404, "batch_not_found", "no such batch; start a new one");
}
