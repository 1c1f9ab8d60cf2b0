using Makaretu.Dns;
namespace PhotoBooth.Print;

/// <summary>
/// Advertises the registered printer on the local network: one DNS-SD service of type
/// _booth-print._tcp for the HTTPS port under the server's name, with the registered company_id,
/// site_id and device_id as TXT properties. Nothing is advertised without a registered identity.
/// </summary>
public sealed class LanDiscovery : IDisposable
{
    public const string ServiceType = "_booth-print._tcp";
    private readonly object sync = new();
    private MulticastService? mdns;
    private ServiceDiscovery? discovery;
    private ServiceProfile? profile;
    private (string Name, int Port, RegisteredPrinterMetadata Identity)? advertised;
    private bool disposed;

    /// <summary>
    /// Advertises again only when the name, port or identity change; withdraws the service and
    /// returns false when the identity is null.
    /// </summary>
    public bool Refresh(string name, int httpsPort, RegisteredPrinterMetadata? identity)
    {
        lock (sync)
        {
            if (disposed || identity is null) { Withdraw(); return false; }
            if (advertised == (name, httpsPort, identity)) return true;
            Withdraw();
            if (mdns is null) { mdns = new MulticastService(); discovery = new ServiceDiscovery(mdns); mdns.Start(); }
            profile = new ServiceProfile(name, ServiceType, (ushort)httpsPort);
            profile.AddProperty("company_id", identity.CompanyId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            profile.AddProperty("site_id", identity.SiteId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            profile.AddProperty("device_id", identity.DeviceId);
            discovery!.Advertise(profile);
            discovery.Announce(profile);
            advertised = (name, httpsPort, identity);
            return true;
        }
    }

    private void Withdraw()
    {
        if (profile is not null) discovery?.Unadvertise(profile);
        profile = null;
        advertised = null;
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (disposed) return;
            disposed = true;
            Withdraw();
            discovery?.Dispose();
            mdns?.Stop();
            mdns?.Dispose();
        }
    }
}
