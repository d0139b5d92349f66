/*
 * Runs DhcpManager on a NetworkInterface built in memory with a loopback address, and talks DHCP
 * to it over UDP port 67 as a client would. The manager reads its adapter list from the lambda
 * given to the internal constructor. The test keeps the adapter object so it can later set its
 * status to Down. Packet builds minimal BOOTP requests carrying a DHCP message-type option, and
 * MessageType walks the options of a reply. SendUntilReply and PortFreeWithin poll with short
 * timeouts, because the test cannot tell when the server side starts listening or lets go of the
 * port.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Brireria.Base.Network;
using Xunit;

namespace Brireria.Tests.Network;

/// <summary>
/// Auto DHCP on a direct-cabled adapter, through DhcpManager's internal constructor with a fake
/// adapter on loopback. DhcpManager skips the literal 127.0.0.1, so the fake holds 127.0.0.2/.3.
/// </summary>
public class DhcpManagerTests
{
    [Fact]
    public async Task DirectCabledAdapter_GetsServerThatOffersAndAcks_AndStopsWhenAdapterGoesDown()
    {
        // A null gateway gives the adapter an empty gateway list.
        var adapter = new FakeAdapter("127.0.0.2", gateway: null);
        var manager = new DhcpManager(() => [adapter]);
        manager.StartTracking();
        try
        {
            // Bound to the adapter's address with port 0, so the OS picks a free client port.
            using var client = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
            // DISCOVER (type 1) with no requested address; the reply must be an OFFER (type 2).
            var offer = await SendUntilReply(client, "127.0.0.2", Packet(1, null));
            Assert.Equal(2, MessageType(offer));
            // The offered address is yiaddr, bytes 16 to 19 of the BOOTP header.
            var offered = new IPAddress(offer.AsSpan(16, 4));
            Assert.StartsWith("127.0.0.", offered.ToString());
            Assert.NotEqual("127.0.0.2", offered.ToString());

            // A REQUEST that names another server is that server's; this one sends no ACK or NAK
            // (a late OFFER from a retried DISCOVER may still come).
            await client.SendAsync(Packet(3, offered, IPAddress.Parse("127.0.0.9")), new IPEndPoint(IPAddress.Parse("127.0.0.2"), 67));
            // For 500 ms, any datagram that arrives may only be an OFFER. The loop ends only when
            // the token cancels ReceiveAsync, which is the exception the assertion expects.
            using (var silence = new CancellationTokenSource(500))
            {
                await Assert.ThrowsAnyAsync<OperationCanceledException>(async () =>
                {
                    while (true) Assert.Equal(2, MessageType((await client.ReceiveAsync(silence.Token)).Buffer));
                });
            }

            // The same REQUEST without a server identifier must be answered with an ACK (type 5)
            // for the offered address.
            var ack = await SendUntilReply(client, "127.0.0.2", Packet(3, offered));
            Assert.Equal(5, MessageType(ack));
            Assert.Equal(offered, new IPAddress(ack.AsSpan(16, 4)));

            adapter.Status = OperationalStatus.Down;
            // Once the adapter reports Down, port 67 on its address must become free within six
            // seconds.
            Assert.True(await PortFreeWithin("127.0.0.2", TimeSpan.FromSeconds(6)));
        }
        finally
        {
            // Runs even after a failed assertion, so tracking does not continue past the test.
            manager.StopTracking();
        }
    }

    private static async Task<byte[]> SendUntilReply(UdpClient client, string server, byte[] packet)
    {
        // Up to 20 sends, each waiting 500 ms for a reply, before giving up with TimeoutException.
        for (var i = 0; i < 20; i++)
        {
            await client.SendAsync(packet, new IPEndPoint(IPAddress.Parse(server), 67));
            using var cts = new CancellationTokenSource(500);
            try
            {
                // A timeout cancels ReceiveAsync, and the empty catch below moves on to the next
                // send.
                return (await client.ReceiveAsync(cts.Token)).Buffer;
            }
            catch (OperationCanceledException)
            {
            }
            catch (SocketException)
            {
                // After a SocketException the loop waits another 500 ms before resending.
                await Task.Delay(500);
            }
        }
        throw new TimeoutException("no DHCP reply");
    }

    private static async Task<bool> PortFreeWithin(string ip, TimeSpan timeout)
    {
        var end = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < end)
        {
            try
            {
                // Binding port 67 on the address succeeds only when nothing else holds it. The
                // probe is disposed at once so it does not hold the port itself.
                using var probe = new UdpClient(new IPEndPoint(IPAddress.Parse(ip), 67));
                return true;
            }
            catch (SocketException)
            {
                await Task.Delay(200);
            }
        }
        return false;
    }

    private static byte[] Packet(byte type, IPAddress? requested, IPAddress? serverId = null)
    {
        // A zeroed 236-byte fixed BOOTP header, followed by the standard DHCP magic cookie and the
        // message-type option (code 53, length 1, type).
        var p = new List<byte>(new byte[236]) { 99, 130, 83, 99, 53, 1, type };
        // op 1 is a request, hardware type 1 with length 6 is Ethernet, and bytes 4 and 5 set the
        // transaction id.
        p[0] = 1; p[1] = 1; p[2] = 6; p[4] = 0x12; p[5] = 0x34;
        byte[] mac = [0x02, 0, 0, 0, 0, 0x01];
        // chaddr, the client hardware address, starts at offset 28.
        for (var i = 0; i < 6; i++) p[28 + i] = mac[i];
        // Option 50 carries the requested address and option 54 the server identifier; a server id
        // is only added when the caller passes one.
        if (requested != null) p.AddRange([50, 4, .. requested.GetAddressBytes()]);
        if (serverId != null) p.AddRange([54, 4, .. serverId.GetAddressBytes()]);
        // Option 255 ends the option list.
        p.Add(255);
        return p.ToArray();
    }

    private static int MessageType(byte[] reply)
    {
        // Options start at 240, after the header and cookie, and each step skips the code, length
        // and data bytes. The bound keeps the length and first data byte in range. The method
        // returns -1 when no option 53 is found.
        for (var i = 240; i < reply.Length - 2; i += 2 + reply[i + 1])
        {
            if (reply[i] == 53) return reply[i + 2];
        }
        return -1;
    }

    private sealed class FakeAdapter(string ip, string? gateway) : NetworkInterface
    {
        /// <summary>
        /// Settable, so the test can take the adapter down while the manager is tracking it.
        /// </summary>
        public OperationalStatus Status { get; set; } = OperationalStatus.Up;
        public override string Id => "fake-" + ip;
        public override string Name => Id;
        public override string Description => Id;
        public override NetworkInterfaceType NetworkInterfaceType => NetworkInterfaceType.Ethernet;
        public override OperationalStatus OperationalStatus => Status;
        /// <summary>
        /// Builds a new properties object on every call from the constructor's ip and gateway.
        /// </summary>
        public override IPInterfaceProperties GetIPProperties() => new Properties(ip, gateway);
    }

    private sealed class Properties(string ip, string? gateway) : IPInterfaceProperties
    {
        /// <summary>
        /// One unicast address, with the /24 mask that Unicast reports.
        /// </summary>
        public override UnicastIPAddressInformationCollection UnicastAddresses => new Unicasts(new Unicast(IPAddress.Parse(ip)));
        public override GatewayIPAddressInformationCollection GatewayAddresses =>
            new Gateways(gateway == null ? [] : [new Gateway(IPAddress.Parse(gateway))]);
        /// <summary>
        /// Members the test does not set up throw NotSupportedException instead of returning empty
        /// values.
        /// </summary>
        public override IPAddressInformationCollection AnycastAddresses => throw new NotSupportedException();
        public override IPAddressCollection DhcpServerAddresses => throw new NotSupportedException();
        public override IPAddressCollection DnsAddresses => throw new NotSupportedException();
        public override string DnsSuffix => "";
        public override bool IsDnsEnabled => false;
        public override bool IsDynamicDnsEnabled => false;
        public override MulticastIPAddressInformationCollection MulticastAddresses => throw new NotSupportedException();
        public override IPAddressCollection WinsServersAddresses => throw new NotSupportedException();
        public override IPv4InterfaceProperties GetIPv4Properties() => throw new NotSupportedException();
        public override IPv6InterfaceProperties GetIPv6Properties() => throw new NotSupportedException();
    }

    private sealed class Unicasts(params UnicastIPAddressInformation[] items) : UnicastIPAddressInformationCollection
    {
        public override int Count => items.Length;
        /// <summary>
        /// Enumerates through the IEnumerable&lt;T&gt; interface, because an array's own
        /// GetEnumerator is non-generic.
        /// </summary>
        public override IEnumerator<UnicastIPAddressInformation> GetEnumerator() => ((IEnumerable<UnicastIPAddressInformation>)items).GetEnumerator();
    }

    private sealed class Gateways(GatewayIPAddressInformation[] items) : GatewayIPAddressInformationCollection
    {
        public override int Count => items.Length;
        public override IEnumerator<GatewayIPAddressInformation> GetEnumerator() => ((IEnumerable<GatewayIPAddressInformation>)items).GetEnumerator();
    }

    private sealed class Gateway(IPAddress address) : GatewayIPAddressInformation
    {
        public override IPAddress Address => address;
    }

    private sealed class Unicast(IPAddress address) : UnicastIPAddressInformation
    {
        public override IPAddress Address => address;
        /// <summary>
        /// The mask and PrefixLength agree on a /24 network.
        /// </summary>
        public override IPAddress IPv4Mask => IPAddress.Parse("255.255.255.0");
        public override long AddressPreferredLifetime => 0;
        public override long AddressValidLifetime => 0;
        public override long DhcpLeaseLifetime => 0;
        public override DuplicateAddressDetectionState DuplicateAddressDetectionState => DuplicateAddressDetectionState.Preferred;
        public override bool IsDnsEligible => false;
        public override bool IsTransient => false;
        public override PrefixOrigin PrefixOrigin => PrefixOrigin.Manual;
        public override SuffixOrigin SuffixOrigin => SuffixOrigin.Manual;
        public override int PrefixLength => 24;
    }
}
