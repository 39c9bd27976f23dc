// Stand-in for the phone app that sends files to this computer over Wi-Fi: it signs in as the account,
// asks the cloud for a receiver and a ticket, checks the receiver's certificate by its pin, offers a
// batch, waits while the person is asked, and sends each file from the offset the receiver holds.
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace CloudStub;

public sealed class Phone(HttpClient receiver, string ticket)
{
    /// <summary>One file as the phone offers it.</summary>
    public sealed record Offered(string Name, long Size, string Sha256, string Path);

    public static Offered Describe(string path)
    {
        using var f = File.OpenRead(path);
        return new(System.IO.Path.GetFileName(path), f.Length, Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant(), path);
    }

    /// <summary>
    /// Signs in, takes the account's first receiver (or the one named) and a ticket for it. The receiver
    /// is reached at <paramref name="host"/> on its registered port.
    /// </summary>
    public static async Task<Phone> Connect(Uri cloud, string account, string password, string host,
        string deviceId, string deviceName, Guid? receiverId = null)
    {
        using var api = new HttpClient { BaseAddress = cloud };
        var login = await Json(await api.PostAsJsonAsync("v1/auth/login",
            new Dictionary<string, string> { [account.Contains('@') ? "email" : "phone"] = account, ["password"] = password }));
        api.DefaultRequestHeaders.Authorization = new("Bearer", login.GetProperty("accessToken").GetString());

        var all = await Json(await api.GetAsync("v1/transfer/receivers"));
        var chosen = all.EnumerateArray().FirstOrDefault(r => receiverId is null || r.GetProperty("receiverId").GetGuid() == receiverId);
        if (chosen.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("no computer takes files for this account");

        var ticket = await Json(await api.PostAsJsonAsync("v1/transfer/tickets",
            new { receiverId = chosen.GetProperty("receiverId").GetGuid(), deviceId, deviceName }));

        // The receiver's certificate is its own; it is trusted only when its SHA-256 is the pin the cloud holds.
        var pin = chosen.GetProperty("certSha256").GetString();
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
                cert is not null && Convert.ToHexString(SHA256.HashData(cert.RawData)).Equals(pin, StringComparison.OrdinalIgnoreCase),
        };
        var http = new HttpClient(handler) { BaseAddress = new Uri($"https://{host}:{chosen.GetProperty("port").GetInt32()}/") };
        return new Phone(http, ticket.GetProperty("ticket").GetString()!);
    }

    private static async Task<JsonElement> Json(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        if (!r.IsSuccessStatusCode) throw new HttpRequestException($"{(int)r.StatusCode} {text}", null, r.StatusCode);
        return JsonDocument.Parse(text.Length == 0 ? "{}" : text).RootElement;
    }

    private HttpRequestMessage Ask(HttpMethod method, string path, HttpContent? content = null)
    {
        var m = new HttpRequestMessage(method, path) { Content = content };
        m.Headers.TryAddWithoutValidation("Authorization", "Ticket " + ticket);
        return m;
    }

    /// <summary>Offers the files; the answer is the batch id and its state ("waiting" or "accepted").</summary>
    public async Task<(Guid Id, string State)> Offer(IEnumerable<Offered> files)
    {
        var j = await Json(await receiver.SendAsync(Ask(HttpMethod.Post, "udt/v1/batches", JsonContent.Create(new
        {
            files = files.Select(f => new { name = f.Name, size = f.Size, sha256 = f.Sha256 }),
        }))));
        return (j.GetProperty("id").GetGuid(), j.GetProperty("state").GetString()!);
    }

    /// <summary>Where the batch stands, and the bytes the receiver holds of each file.</summary>
    public async Task<(string State, long[] Received)> Status(Guid batch)
    {
        var j = await Json(await receiver.SendAsync(Ask(HttpMethod.Get, $"udt/v1/batches/{batch}")));
        return (j.GetProperty("state").GetString()!, [.. j.GetProperty("files").EnumerateArray().Select(f => f.GetProperty("received").GetInt64())]);
    }

    /// <summary>Asks again while the person has not answered.</summary>
    public async Task<string> Wait(Guid batch, TimeSpan every)
    {
        string state;
        while ((state = (await Status(batch)).State) == "waiting")
            await Task.Delay(every);
        return state;
    }

    /// <summary>Sends <paramref name="count"/> bytes of a file (the rest when null) from <paramref name="offset"/>.</summary>
    public async Task<HttpResponseMessage> Put(Guid batch, int index, string path, long offset, long? count = null)
    {
        var bytes = await File.ReadAllBytesAsync(path);
        var length = (int)Math.Min(count ?? long.MaxValue, bytes.Length - offset);
        var m = Ask(HttpMethod.Put, $"udt/v1/batches/{batch}/files/{index}", new ByteArrayContent(bytes, (int)offset, length));
        m.Headers.Add("X-Offset", offset.ToString());
        return await receiver.SendAsync(m);
    }

    /// <summary>Sends every file of an accepted batch from where the receiver stands.</summary>
    public async Task SendAll(Guid batch, IReadOnlyList<Offered> files)
    {
        var (_, received) = await Status(batch);
        for (var i = 0; i < files.Count; i++)
            await Json(await Put(batch, i, files[i].Path, received[i]));
    }

    /// <summary>The command: phone [--server URL] [--account A] [--password P] [--host H] FILE...</summary>
    public static async Task<int> Run(string[] args)
    {
        var options = new Dictionary<string, string>
        {
            ["--server"] = "http://127.0.0.1:5080/", ["--account"] = Cloud.SeedEmail,
            ["--password"] = Cloud.SeedPassword, ["--host"] = "127.0.0.1",
        };
        var paths = new List<string>();
        for (var i = 0; i < args.Length; i++)
            if (options.ContainsKey(args[i]) && i + 1 < args.Length) options[args[i]] = args[++i];
            else paths.Add(args[i]);
        if (paths.Count == 0)
        {
            Console.Error.WriteLine("phone [--server URL] [--account A] [--password P] [--host H] FILE...");
            return 2;
        }

        var phone = await Connect(new Uri(options["--server"]), options["--account"], options["--password"], options["--host"],
            "stub-phone", "Телефон (стенд)");
        var files = paths.Select(Describe).ToList();
        var (id, state) = await phone.Offer(files);
        Console.WriteLine(state == "waiting" ? "Ждём ответа на компьютере…" : "Компьютер принимает.");
        if ((state = await phone.Wait(id, TimeSpan.FromSeconds(1))) != "accepted")
        {
            Console.WriteLine("Компьютер отклонил файлы.");
            return 1;
        }
        await phone.SendAll(id, files);
        Console.WriteLine($"Отправлено файлов: {files.Count}.");
        return 0;
    }
}
