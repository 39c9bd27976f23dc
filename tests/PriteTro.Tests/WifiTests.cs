using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CloudStub;
using PriteTro.Transfer;

namespace PriteTro.Tests;

/// <summary>The phone stand-in sends to a Receiver registered with the cloud stand-in.</summary>
public sealed class WifiTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance creates its own folder, so saved files, known phones and name clashes
    /// never carry over between tests.
    /// </summary>
    private readonly string home = Directory.CreateTempSubdirectory("pritetro-wifi-").FullName;
    private readonly List<Receiver.Batch> asked = [], finished = [];
    private Stand stand = null!;
    private Receiver receiver = null!;
    private KnownPhones phones = null!;

    private string Folder => Path.Combine(home, "С телефона");

    public async Task InitializeAsync()
    {
        stand = await Stand.Start();
        var api = await stand.SignIn();

        // Made as ReceiverKeys makes it; ReceiverKeys itself keeps it with Windows' DPAPI.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The enhanced key usage extension marks the self-signed certificate for server
        // authentication, and it is valid from a day ago to avoid clock-edge failures.
        var request = new CertificateRequest("CN=IXVERIO Cloud test", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new("1.3.6.1.5.5.7.3.1")], false));
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);

        // The receiver reads the registration through the lambda, so it stays null until the cloud
        // registration below fills it in.
        ReceiverKeys.Registration? registration = null;
        phones = new KnownPhones(home);
        receiver = new Receiver(certificate, () => registration, phones, Folder, "test");
        receiver.Asking += asked.Add;
        receiver.Finished += finished.Add;
        // Binding to port 0 lets the OS pick a free port, which is released and passed to Start;
        // the port Start returns is the one registered.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        port = await receiver.Start(port, onlyThisComputer: true);

        // The receiver must already be listening before registering, since its port and
        // certificate pin go to the cloud.
        var (id, secret) = await api.RegisterReceiver("test", ReceiverKeys.Pin(certificate), ["127.0.0.1"], port, default);
        registration = new(id, secret, stand.Seed, stand.Url.ToString());
    }

    public async Task DisposeAsync()
    {
        // The receiver is disposed before the stand it talks to, and then the folder is deleted
        // recursively.
        await receiver.DisposeAsync();
        await stand.DisposeAsync();
        Directory.Delete(home, true);
    }

    private Task<Phone> Phone(string device) =>
        CloudStub.Phone.Connect(stand.Url, Cloud.SeedEmail, Cloud.SeedPassword, "127.0.0.1", device, "Пиксель");

    private Phone.Offered File(string name, string text)
    {
        var path = Path.Combine(home, name);
        System.IO.File.WriteAllText(path, text);
        return CloudStub.Phone.Describe(path);
    }

    [Fact]
    public async Task AnUnknownPhoneWaitsUntilAcceptedThenAKnownOneGoesStraightThrough()
    {
        var phone = await Phone("device-1");
        var files = new[] { File("a.jpg", "photo a"), File("b.jpg", "photo b") };

        var (batch, state) = await phone.Offer(files);
        Assert.Equal("waiting", state);
        // Before the receiver decides, uploads for a waiting batch get 409.
        Assert.Equal(409, (int)(await phone.Put(batch, 0, files[0].Path, 0)).StatusCode);
        receiver.Decide(Assert.Single(asked).Id, true);
        Assert.Equal("accepted", await phone.Wait(batch, TimeSpan.FromMilliseconds(50)));

        await phone.SendAll(batch, files);
        Assert.Equal("photo b", System.IO.File.ReadAllText(Path.Combine(Folder, "b.jpg")));
        Assert.Equal(Path.Combine(Folder, "a.jpg"), Assert.Single(finished).Files[0].SavedAs);
        Assert.True(phones.Knows("device-1"));

        // Known now: no question, and a name already taken gets the next number.
        var again = await Phone("device-1");
        // The phone is known now, so the offer is accepted at once and the asked list stays at one
        // entry.
        var (second, at) = await again.Offer([files[0]]);
        Assert.Equal("accepted", at);
        await again.SendAll(second, [files[0]]);
        Assert.Single(asked);
        Assert.True(System.IO.File.Exists(Path.Combine(Folder, "a (2).jpg")));
    }

    [Fact]
    public async Task ADeclinedBatchIsRefused()
    {
        var phone = await Phone("device-2");
        var file = File("c.jpg", "photo c");
        var (batch, _) = await phone.Offer([file]);
        // Declining leaves the batch in the declined state, so uploads get 410 and the device is
        // not remembered.
        receiver.Decide(batch, false);

        Assert.Equal("declined", (await phone.Status(batch)).State);
        Assert.Equal(410, (int)(await phone.Put(batch, 0, file.Path, 0)).StatusCode);
        Assert.False(phones.Knows("device-2"));
    }

    [Fact]
    public async Task ACutFileResumesAndAWrongSumIsRefused()
    {
        // Pre-accepting the device skips the question, so uploads can start right after the offer.
        phones.Accept(new Sender("device-3", "Пиксель"));
        var phone = await Phone("device-3");
        var file = File("video.mp4", new string('v', 100_000));
        var (batch, _) = await phone.Offer([file]);

        // Sends only the first 40,000 of 100,000 bytes. A fresh upload from offset 0 then gets
        // 409, and SendAll completes the file.
        Assert.True((await phone.Put(batch, 0, file.Path, 0, 40_000)).IsSuccessStatusCode);
        Assert.Equal(40_000, (await phone.Status(batch)).Received[0]);
        Assert.Equal(409, (int)(await phone.Put(batch, 0, file.Path, 0)).StatusCode);
        await phone.SendAll(batch, [file]);
        Assert.Equal(System.IO.File.ReadAllText(file.Path), System.IO.File.ReadAllText(Path.Combine(Folder, "video.mp4")));

        // The stated checksum does not match the content, so the upload gets 422, nothing counts
        // as received and no file is saved.
        var wrong = File("d.jpg", "photo d") with { Sha256 = new string('0', 64) };
        var (bad, _) = await phone.Offer([wrong]);
        Assert.Equal(422, (int)(await phone.Put(bad, 0, wrong.Path, 0)).StatusCode);
        Assert.Equal(0, (await phone.Status(bad)).Received[0]);
        Assert.False(System.IO.File.Exists(Path.Combine(Folder, "d.jpg")));
    }
}
