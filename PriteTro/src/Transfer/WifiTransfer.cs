using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace PriteTro.Transfer;

/// <summary>Everything the tray needs to offer this: a pairing, the addresses of this computer and a folder for received files.</summary>
public sealed partial class WifiTransfer : IAsyncDisposable
{
    readonly CloudApi api;
    readonly ReceiverKeys keys;
    readonly string computer;
    readonly Timer later;

    X509Certificate2? certificate;
    /// <summary>
    /// Volatile because the receiver reads it through a delegate on other threads while Start and
    /// Stop replace it.
    /// </summary>
    volatile ReceiverKeys.Registration? registration;
    readonly SemaphoreSlim announcing = new(1, 1);

    /// <summary>Addresses a phone on the same network can try.</summary>
    public string[] Addresses { get; private set; } = [];

    public KnownPhones Phones { get; }

    /// <summary>Where received files land.</summary>
    public string Folder { get; }

    public Receiver? Receiver { get; private set; }

    public Ready State { get; private set; }

    public event Action? Changed;
    public event Action<Receiver.Batch>? Asking;
    public event Action<Receiver.Batch>? Finished;

    public WifiTransfer(string home, CloudApi api, string folder, string computer)
    {
        this.api = api;
        this.computer = computer;
        keys = new ReceiverKeys(home);
        Phones = new KnownPhones(home);
        Folder = folder;
        // The timer is created disarmed; AddressChanged arms it for a single shot.
        later = new Timer(_ => _ = Announce(default));
    }

    /// <param name="port">The port a paired computer is reached on.</param>
    /// <param name="onlyThisComputer">Refuse connections from other computers on the same network.</param>
    public async Task Start(int port = Receiver.UsualPort, bool onlyThisComputer = false)
    {
        // The certificate is made once per instance and survives Stop, so a restart keeps the same
        // pin.
        certificate ??= keys.Certificate(computer);
        registration = keys.Load();
        // The receiver gets a delegate, not a value, so it always sees the current registration.
        Receiver = new Receiver(certificate, () => registration, Phones, Folder, computer);
        Receiver.Asking += b => Asking?.Invoke(b);
        Receiver.Finished += b => Finished?.Invoke(b);

        try
        {
            await Receiver.Start(port, onlyThisComputer);
        }
        catch (IOException)
        {
            // Only a listen failure marks the state Failed; the exception still reaches the
            // caller.
            Say(Ready.Failed);
            throw;
        }

        // Subscribing after a successful listen means a failed start leaves no handler behind.
        NetworkChange.NetworkAddressChanged += AddressChanged;

        await Announce(default);
    }

    /// <summary>Stops listening and, when asked to forget, also takes the pairing away on both sides.</summary>
    public async Task Stop(bool forget)
    {
        NetworkChange.NetworkAddressChanged -= AddressChanged;
        // Disarming the timer stops a pending announcement from running after the receiver is
        // gone.
        later.Change(Timeout.Infinite, Timeout.Infinite);

        if (Receiver is { } r)
        {
            Receiver = null;
            await r.DisposeAsync();
        }

        if (forget && keys.Load() is { } saved)
        {
            // Cloud failures are swallowed so the local pairing is still forgotten when offline.
            try { await api.RemoveReceiver(saved.ReceiverId, default); } catch (Exception e)
            when (e is ApiException or HttpRequestException or TaskCanceledException) { }

            keys.Forget();
        }

        registration = null;
        Say(Ready.Starting);
    }

    public async ValueTask DisposeAsync()
    {
        await Stop(forget: false);
        await later.DisposeAsync();
        certificate?.Dispose();
    }

    void AddressChanged(object? sender, EventArgs e) =>
        // Addresses can drop out and come back within seconds; announce once they have settled.
        later.Change(TimeSpan.FromSeconds(5), Timeout.InfiniteTimeSpan);

    void Say(Ready s)
    {
        State = s;
        Changed?.Invoke();
    }

    /// <summary>Where the transfer stands.</summary>
    public enum Ready
    {
        Starting,
        Listening,
        Offline,
        NoNetwork,
        Failed,
    }
}
