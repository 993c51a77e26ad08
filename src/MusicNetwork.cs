/*
 * Tracks whether the machine has a working network route and calls the supplied callback only on a
 * transition from offline to online. The constructor records the starting state and subscribes to
 * both system network events, which funnel into one shared check. Dispose must be called to detach
 * those static event handlers.
 */
using System.Net.NetworkInformation;

namespace Norrevel.Windows.Dev;

// Watches network changes, traces each one, and calls back when
// connectivity comes back after being lost.
internal sealed class MusicNetwork : IDisposable
{
    private readonly Action online;
    /// <summary>
    /// Last known connectivity; read and written only inside the lock in Check.
    /// </summary>
    private bool up;

    internal MusicNetwork(Action online)
    {
        this.online = online;
        up = Online();
        // Both events can fire for one change, but the up flag makes a repeated "up" report no
        // second restoration.
        NetworkChange.NetworkAvailabilityChanged += Availability;
        NetworkChange.NetworkAddressChanged += Address;
    }

    private void Availability(object sender, NetworkAvailabilityEventArgs e) => Check();

    private void Address(object sender, EventArgs e) => Check();

    private void Check()
    {
        bool now;
        try
        {
            now = Online();
        }
        catch (NetworkInformationException)
        {
            // A failed query leaves the previous state untouched, so no transition is reported.
            return;
        }

        bool restored;
        lock (online)
        {
            // Testing and updating under one lock means only one of several concurrent checks sees
            // the down-to-up edge.
            restored = now && !up;
            up = now;
        }

        MusicTrace.Write("network " + (now ? "up" : "down"));
        // The callback runs outside the lock, on whatever thread raised the network event.
        if (restored) online();
    }

    // Online means an operational adapter, neither loopback nor tunnel,
    // that has a real gateway address.
    internal static bool Online() =>
        NetworkInterface.GetAllNetworkInterfaces().Any(adapter => adapter.OperationalStatus == OperationalStatus.Up &&
            adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
            adapter.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
            adapter.GetIPProperties().GatewayAddresses.Any(gateway => !gateway.Address.Equals(System.Net.IPAddress.Any) &&
                !gateway.Address.Equals(System.Net.IPAddress.IPv6Any)));

    public void Dispose()
    {
        NetworkChange.NetworkAvailabilityChanged -= Availability;
        NetworkChange.NetworkAddressChanged -= Address;
    }
}
