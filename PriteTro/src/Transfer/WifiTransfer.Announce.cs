using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PriteTro.Transfer;

public sealed partial class WifiTransfer
{
    /// <summary>How long after the cloud was out of reach this computer tries again.</summary>
    static readonly TimeSpan Retry = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Tells the cloud where phones find this computer: registers it once, per server and account,
    /// and afterwards only updates its addresses and port.
    /// </summary>
    async Task Announce(CancellationToken ct)
    {
        await announcing.WaitAsync(ct);
        try
        {
            if (Receiver is not { } receiver || certificate is null) return;

            Addresses = HomeAddresses();
            if (Addresses.Length == 0)
            {
                Say(Ready.NoNetwork);
                return;
            }

            var account = await api.AccountId(ct);
            var server = api.Server.ToString();
            var saved = keys.Load();

            // A registration made for another server or account is not this one's to update.
            if (saved is null || saved.Server != server || saved.UserId != account
                || !await api.UpdateReceiver(saved.ReceiverId, Addresses, receiver.Port, ct))
            {
                keys.Forget();
                var (id, secret) = await api.RegisterReceiver(computer, ReceiverKeys.Pin(certificate), Addresses, receiver.Port, ct);
                saved = new ReceiverKeys.Registration(id, secret, account, server);
                keys.Save(saved);
            }

            registration = saved;
            Say(Ready.Listening);
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException)
        {
            Log.Info("Передача по Wi-Fi: облако недоступно, попробую позже");
            Say(Ready.Offline);
            later.Change(Retry, Timeout.InfiniteTimeSpan);
        }
        finally
        {
            announcing.Release();
        }
    }

    /// <summary>This computer's addresses on the home network, from the interfaces that are up.</summary>
    static string[] HomeAddresses() =>
        [.. NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .Where(a => a.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6
                        && !System.Net.IPAddress.IsLoopback(a) && HomeNetwork.IsHome(a))
            .Select(a => a.ToString())
            .Distinct()];
}
