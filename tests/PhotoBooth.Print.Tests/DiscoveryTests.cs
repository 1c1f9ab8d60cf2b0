/*
 * Checks that the print server announces itself on the local network only after registration.
 * Browse sends queries for LanDiscovery.ServiceType once a second for three seconds and gathers
 * the TXT strings of every instance found. The test looks for a device_id entry before and after
 * Support.Enroll.
 */
using Makaretu.Dns;

namespace PhotoBooth.Print.Tests;

public sealed class DiscoveryTests
{
    /// <summary>
    /// Asks the local network for the printer service, as a booth does, for three seconds.
    /// </summary>
    static async Task<List<string>> Browse()
    {
        var found = new List<string>();
        using var mdns = new MulticastService();
        using var browser = new ServiceDiscovery(mdns);
        browser.ServiceInstanceDiscovered += (_, e) =>
        {
            // TXT strings are taken from both the answers and the additional records. The lock
            // guards the list, because the handler can still be adding to it while Browse copies
            // it.
            lock (found) found.AddRange(e.Message.Answers.Concat(e.Message.AdditionalRecords).OfType<TXTRecord>().SelectMany(t => t.Strings));
        };
        mdns.Start();
        for (var i = 0; i < 3; i++) { browser.QueryServiceInstances(LanDiscovery.ServiceType); await Task.Delay(1000); }
        lock (found) return found.ToList();
    }

    [Fact]
    public async Task The_printer_is_advertised_only_once_registered()
    {
        await using var server = await Support.StartServer(Support.NewRoot());
        Assert.DoesNotContain(await Browse(), t => t.StartsWith("device_id="));
        Assert.False(server.DiscoveryAdvertised);
        var enrollment = await Support.Enroll(server);
        await Support.Until(() => server.DiscoveryAdvertised, "advertised");
        Assert.Contains("device_id=" + enrollment.DeviceId, await Browse());
    }
}
