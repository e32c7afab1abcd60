/*
 * Checks mDNS discovery against a service advertised in the same process with Makaretu.Dns. A
 * random instance suffix stops other senders on the network from satisfying the test. The
 * discovered sender must carry the advertised port and a host, and withdrawing the advertisement
 * must raise SenderLost with the same full instance name.
 */
using Makaretu.Dns;
using StreamMixDisplay.Network;
using Xunit;

namespace StreamMixDisplay.Tests.Session;

public class DiscoveryTests
{
    [Fact]
    public async Task AdvertisedSenderIsDiscoveredThenLost()
    {
        var instance = "TestPad" + Guid.NewGuid().ToString("N")[..6];
        var found = new TaskCompletionSource<DiscoveredSender>(TaskCreationOptions.RunContinuationsAsynchronously);
        var lost = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var discovery = new MdnsDiscovery();
        discovery.SenderDiscovered += (s, _) => { if (s.Name == instance) found.TrySetResult(s); };
        // SenderLost passes only a name, which is the full instance name, so it is matched by
        // prefix.
        discovery.SenderLost += name => { if (name.StartsWith(instance + ".")) lost.TrySetResult(name); };

        using var mdns = new MulticastService();
        using var advertiser = new ServiceDiscovery(mdns);
        var profile = new ServiceProfile(instance, "_dalvarel._udp", 8123);
        advertiser.Advertise(profile);
        mdns.Start();
        Assert.True(discovery.Start());

        var sender = await found.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(8123, sender.Port);
        Assert.False(string.IsNullOrEmpty(sender.Host));
        // The full name is the instance followed by the service type and then a domain.
        Assert.StartsWith(instance + "._dalvarel._udp.", sender.InstanceName);

        advertiser.Unadvertise(profile);
        Assert.Equal(sender.InstanceName, await lost.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
