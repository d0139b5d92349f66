/*
 * Answers DHCP on one local IPv4 address: Start binds UDP port 67 on Ip and runs a receive loop
 * that hands each datagram to BuildReply and sends back whatever it returns. BuildReply checks the
 * fixed header and reads the options. Under a lock on the lease table it then maps the client's
 * hardware address, through Lease, to an address from Ip's subnet. Ip, and NetworkInterface for
 * the subnet mask, must be set before Start; Stop cancels the loop and closes the socket. Leases
 * live only in memory and are removed only by a RELEASE message.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Brireria.Base.Log;

namespace Brireria.Base.Network.Dhcp;

/// <summary>
/// 直连网口上的小型 DHCP 服务：绑定 Ip 的 67 端口，从 Ip 所在子网的地址池中
/// 对 DISCOVER 回 OFFER，对 REQUEST 回 ACK。
/// </summary>
public class DhcpServer
{
    private const int ServerPort = 67;
    private const int ClientPort = 68;
    /// <summary>
    /// Lease time in seconds (one day), sent as option 51 in every OFFER and ACK.
    /// </summary>
    private const uint LeaseSeconds = 86400;
    /// <summary>
    /// Must appear at bytes 236–239 of a request and is copied into every reply right after the
    /// fixed header.
    /// </summary>
    private static readonly byte[] MagicCookie = [99, 130, 83, 99];

    /// <summary>
    /// Maps the hardware address, as hex text, to its leased address; guarded by lock(_leases) in
    /// BuildReply.
    /// </summary>
    private readonly Dictionary<string, IPAddress> _leases = new();
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;

    public IPAddress Ip { get; set; }

    public NetworkInterface NetworkInterface { get; set; }

    public void Start()
    {
        _cts = new CancellationTokenSource();
        _udp = new UdpClient(new IPEndPoint(Ip, ServerPort));
        // The loop runs unobserved; its errors are logged inside it rather than surfacing from
        // Start.
        _ = ReceiveLoop(_udp, _cts.Token);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _udp?.Dispose();
        _udp = null;
    }

    private async Task ReceiveLoop(UdpClient udp, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var received = await udp.ReceiveAsync(token);
                var reply = BuildReply(received.Buffer);
                if (reply == null) continue;
                // 客户端已有地址时单播回它，否则按协议广播到 68 端口
                var target = received.RemoteEndPoint.Address.Equals(IPAddress.Any)
                    ? new IPEndPoint(IPAddress.Broadcast, ClientPort)
                    : received.RemoteEndPoint;
                udp.EnableBroadcast = target.Address.Equals(IPAddress.Broadcast);
                await udp.SendAsync(reply, target, token);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                // Stop cancels the token and disposes the socket, which ends the loop through one
                // of these two exceptions; any other error is logged and the loop keeps receiving.
                return;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Network, $"dhcp receive failed {Ip}", ex);
            }
        }
    }

    private byte[]? BuildReply(byte[] request)
    {
        // Drops anything shorter than the 236-byte header plus the cookie, anything that is not a
        // client request (op 1), and anything without the cookie at offset 236.
        if (request.Length < 240 || request[0] != 1 || !request.AsSpan(236, 4).SequenceEqual(MagicCookie))
        {
            return null;
        }
        var options = ReadOptions(request);
        // Option 53 holds the message type as one byte; without it the packet is ignored.
        if (!options.TryGetValue(53, out var type) || type.Length != 1)
        {
            return null;
        }
        // The client hardware address is read from offset 28, using the length byte at offset 2
        // when it is 1–16 and 6 bytes otherwise; a length of 6 gives 12 hex characters.
        var mac = Convert.ToHexString(request, 28, request[2] is > 0 and <= 16 ? request[2] : 6);
        byte replyType;
        IPAddress? address;
        lock (_leases)
        {
            // Type 1 is DISCOVER: the reply is an OFFER (2) of the client's existing or next free
            // address.
            if (type[0] == 1)
            {
                address = Lease(mac);
                replyType = 2;
            }
            else if (type[0] == 3)
            {
                // 客户端选了别的服务器（选项 54 不是本机地址）时不作答
                if (options.TryGetValue(54, out var serverId) && serverId.Length == 4 && !Ip.Equals(new IPAddress(serverId)))
                {
                    return null;
                }
                // The wanted address comes from option 50, or else from ciaddr at offset 12; the
                // reply is ACK (5) only when it equals what Lease gives this MAC, otherwise NAK
                // (6).
                var wanted = options.TryGetValue(50, out var req) && req.Length == 4
                    ? new IPAddress(req)
                    : new IPAddress(request.AsSpan(12, 4));
                address = Lease(mac);
                replyType = address != null && address.Equals(wanted) ? (byte)5 : (byte)6;
            }
            else
            {
                // Type 7 is RELEASE, which frees the MAC's address; every other type gets no
                // reply.
                if (type[0] == 7) _leases.Remove(mac);
                return null;
            }
        }
        // When the pool is full, Lease gives null and no reply is sent at all, not even a NAK.
        if (address == null) return null;

        var mask = GetMask();
        // Starts as 236 zeroed header bytes; only the fields set below are filled.
        var reply = new List<byte>(new byte[236]);
        reply[0] = 2;
        reply[1] = request[1];
        reply[2] = request[2];
        // Bytes 4–11 (transaction id, secs, flags) and 24–43 (relay address and client hardware
        // address) are echoed so the client can match the reply.
        for (var i = 4; i < 12; i++) reply[i] = request[i];
        for (var i = 24; i < 44; i++) reply[i] = request[i];
        // yiaddr at offset 16 stays zero in a NAK.
        if (replyType != 6)
        {
            var yi = address.GetAddressBytes();
            for (var i = 0; i < 4; i++) reply[16 + i] = yi[i];
        }
        var si = Ip.GetAddressBytes();
        for (var i = 0; i < 4; i++) reply[20 + i] = si[i];
        reply.AddRange(MagicCookie);
        reply.AddRange([53, 1, replyType]);
        // Option 54 names this server by Ip; a NAK carries only options 53 and 54 before the end
        // marker 255.
        reply.AddRange([54, 4, .. si]);
        if (replyType != 6)
        {
            // The lease time is sent in network byte order: 86400 becomes the bytes 0, 1, 81, 128.
            reply.AddRange([51, 4, .. BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)LeaseSeconds))]);
            reply.AddRange([1, 4, .. mask.GetAddressBytes()]);
        }
        reply.Add(255);
        return reply.ToArray();
    }

    private static Dictionary<byte, byte[]> ReadOptions(byte[] packet)
    {
        var options = new Dictionary<byte, byte[]>();
        var i = 240;
        // Walks type-length-value options from offset 240 up to the end marker 255. Pad bytes (0)
        // have no length. A length that would run past the packet stops parsing but keeps what was
        // already read, and a repeated code keeps its last value.
        while (i < packet.Length && packet[i] != 255)
        {
            if (packet[i] == 0) { i++; continue; }
            if (i + 1 >= packet.Length || i + 2 + packet[i + 1] > packet.Length) break;
            options[packet[i]] = packet.AsSpan(i + 2, packet[i + 1]).ToArray();
            i += 2 + packet[i + 1];
        }
        return options;
    }

    /// <summary>
    /// 同一 MAC 拿回同一地址；新 MAC 取子网内第一个空闲地址（跳过本机、网络号与广播）
    /// </summary>
    private IPAddress? Lease(string mac)
    {
        // Runs under the lock in BuildReply.
        if (_leases.TryGetValue(mac, out var leased)) return leased;
        var ip = ToUInt(Ip);
        var mask = ToUInt(GetMask());
        var network = ip & mask;
        var broadcast = network | ~mask;
        for (var candidate = network + 1; candidate < broadcast; candidate++)
        {
            var address = FromUInt(candidate);
            if (candidate != ip && !_leases.ContainsValue(address))
            {
                _leases[mac] = address;
                return address;
            }
        }
        return null;
    }

    private IPAddress GetMask()
    {
        var unicast = NetworkInterface?.GetIPProperties().UnicastAddresses.FirstOrDefault(u => u.Address.Equals(Ip));
        return unicast?.IPv4Mask is { } m && !m.Equals(IPAddress.Any) ? m : IPAddress.Parse("255.255.255.0");
    }

    private static uint ToUInt(IPAddress address) => (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(address.GetAddressBytes()));

    private static IPAddress FromUInt(uint value) => new(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)value)));
}
