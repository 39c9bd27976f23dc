namespace PriteTro;

/// <summary>Sends one part of a file to the storage link the cloud handed out for it.</summary>
public sealed class PartSender(HttpMessageHandler? handler = null)
{
    // Redirects off, as for the API; a handler passed in stays the caller's.
    private readonly HttpClient http = new(handler ?? new SocketsHttpHandler { AllowAutoRedirect = false }, handler is null)
    {
        Timeout = TimeSpan.FromMinutes(10),
    };

    /// <summary>PUTs <paramref name="length"/> bytes from <paramref name="offset"/> on and returns the part's ETag.</summary>
    public async Task<string> Put(Uri url, string path, long offset, int length, CancellationToken ct)
    {
        var bytes = new byte[length];

        await using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.Asynchronous))
        {
            f.Position = offset;
            await f.ReadExactlyAsync(bytes, ct);
        }

        using var r = await http.PutAsync(url, new ByteArrayContent(bytes), ct);
        var status = (int)r.StatusCode;

        if (status >= 500)
            throw new NetworkTrouble($"storage {status}");

        if (!r.IsSuccessStatusCode || r.Headers.ETag?.Tag is not { } tag)
            throw new StorageRefused(status);

        return tag;
    }
}
