namespace PriteTro;

using System.Net.Http.Headers;

// Fetching from the storage, and the kinds its failures are sorted into.

// The storage failing on its own side: a 5xx, named with its status.
public sealed class NetworkTrouble(string what) : Exception(what);

// The storage refused because a download cap was reached.
public sealed class StorageCapReached() : Exception("cap");

// The storage refusing us for a reason other than a cap. The status travels with it.
public sealed class StorageRefused(int status) : Exception {
    public int Status { get; } = status;
}

// Not us, not the account: the storage says the file is not there.
public sealed class BadFile(string what) : Exception(what);

// How far this program is willing to reach — not a promise about how much the account has left.
public sealed class AllowanceUsed() : Exception("allowance");

public sealed class Downloader {
    private static readonly TimeSpan Silence = TimeSpan.FromSeconds(60);

    // Block size: 1 MiB.
    private const int Chunk = 1 << 20;

    private readonly HttpClient http;

    // Undecompressed, with redirects followed and no client-wide timeout.
    public Downloader(HttpMessageHandler? handler = null) {
        // The client disposes the handler only when it built that handler itself; a handler passed
        // in stays owned by the caller.
        http = new HttpClient(handler ?? new SocketsHttpHandler { AllowAutoRedirect = true }, handler is null) {
            // With no client timeout, a stalled download is never ended by HttpClient itself.
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    /// <summary>
    /// Appends the rest of the file to <paramref name="part"/>, from its length on, in blocks of
    /// <see cref="Chunk"/>: <paramref name="allowed"/> says before each block how many bytes may still be
    /// fetched, <paramref name="progress"/> hears each block.
    /// </summary>
    public async Task Get(Uri url, string part, long size, Func<long> allowed, Action<long> progress, CancellationToken ct) {
        await using var file = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, Chunk, FileOptions.Asynchronous);
        var have = file.Seek(0, SeekOrigin.End);
        if (have >= size) return;

        // Reset to a full Silence whenever a block arrives, so only a stall ends the request.
        using var quiet = CancellationTokenSource.CreateLinkedTokenSource(ct);
        quiet.CancelAfter(Silence);
        try {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);

            using var r = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, quiet.Token);
            if (!r.IsSuccessStatusCode) await Refuse(r, ct);

            // A storage that ignores the Range sends the whole file again.
            if (have > 0 && r.StatusCode != System.Net.HttpStatusCode.PartialContent) {
                file.SetLength(0);
                have = 0;
            }

            await using var body = await r.Content.ReadAsStreamAsync(quiet.Token);
            var buffer = new byte[Chunk];
            while (have < size) {
                var may = allowed();
                if (may <= 0) throw new AllowanceUsed();

                var want = (int)Math.Min(Math.Min(Chunk, may), size - have);
                var n = await body.ReadAtLeastAsync(buffer.AsMemory(0, want), want, throwOnEndOfStream: false, quiet.Token);
                if (n == 0) throw new NetworkTrouble("the storage ended the file early");

                await file.WriteAsync(buffer.AsMemory(0, n), ct);
                have += n;
                progress(n);
                quiet.CancelAfter(Silence);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
            throw new NetworkTrouble("the storage went silent");
        }
    }

    // Turns a response that is not a success into the kind it stands for: a 5xx, a 404, a cap, or any
    // other refusal.
    private static async Task Refuse(HttpResponseMessage r, CancellationToken ct) {
        var status = (int)r.StatusCode;
        // Every status from 500 up counts as server trouble, whatever its body says.
        if (status >= 500) throw new NetworkTrouble($"storage {status}");
        if (status == 404) throw new BadFile("not in the storage");

        string body;
        // A failure while reading the body is swallowed so the status alone still decides the kind
        // thrown.
        try { body = await r.Content.ReadAsStringAsync(ct); }
        catch (Exception e) when (e is HttpRequestException or IOException) { body = ""; }

        // Only after 5xx and 404 are ruled out is the body read; a 403 or 429 is a cap only if its
        // body names one, so an unreadable body becomes a plain refusal.
        if (IsCap(status, body)) throw new StorageCapReached();
        throw new StorageRefused(status);
    }

    // A cap is a 403 or 429 whose body says so.
    public static bool IsCap(int status, string body) =>
        status is 403 or 429 && (
            body.Contains("download_cap_exceeded", StringComparison.OrdinalIgnoreCase) ||
            body.Contains("cap exceeded", StringComparison.OrdinalIgnoreCase));
}
