/*
 * Watches network adapters on a two-second timer and starts one Dhcp.DhcpServer per IPv4 address
 * of an up Ethernet adapter that has no real gateway. StartTracking creates the timer. Each tick,
 * CheckNetworkChanges captures the current generation, and PrintCurrentNetworkInfo passes every up
 * Ethernet adapter to GetFirstIPv4Address, which starts servers and registers them only if that
 * generation is still current. StopTracking, or a tick that finds no up Ethernet adapter, detaches
 * all servers under the lock and stops them after releasing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Brireria.Base.Log;

namespace Brireria.Base.Network;

public class DhcpManager
{
    private readonly Func<NetworkInterface[]> _getNetworkInterfaces;
    private readonly object _lifecycleLock = new();
    private readonly Dictionary<IPAddress, Dhcp.DhcpServer> _dhcpServers = new();
    private string? _activeInterfaceId;
    private Dhcp.DhcpServer? _dhcpServerManager;
    /// <summary>
    /// IPv4 addresses the adapter had when its first server was accepted; later ticks only add
    /// servers for addresses in this set.
    /// </summary>
    private HashSet<IPAddress> _initialAddresses = [];
    private Timer? _timer;
    private bool _stopped;
    /// <summary>
    /// Incremented by every start and stop, so a tick whose captured value has gone stale throws
    /// away its results.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Set to 1 while a check runs, so timer callbacks that overlap return at once instead of
    /// running concurrently.
    /// </summary>
    private int _checking;

    public DhcpManager()
        : this(NetworkInterface.GetAllNetworkInterfaces)
    {
    }

    /// <summary>
    /// Takes the adapter enumeration as a delegate, so the list of adapters can be supplied from
    /// outside.
    /// </summary>
    internal DhcpManager(Func<NetworkInterface[]> getNetworkInterfaces)
    {
        _getNetworkInterfaces = getNetworkInterfaces ?? throw new ArgumentNullException(nameof(getNetworkInterfaces));
    }

    public void StartTracking()
    {
        lock (_lifecycleLock)
        {
            if (_timer != null) return;
            _stopped = false;
            _generation++;
            // A due time of 0 runs the first check at once, then every 2000 ms.
            _timer = new Timer(CheckNetworkChanges, null, 0, 2000);
        }
    }

    public void StopTracking()
    {
        Timer? timer;
        Dhcp.DhcpServer[] servers;
        lock (_lifecycleLock)
        {
            _stopped = true;
            _generation++;
            timer = _timer;
            _timer = null;
            // Servers are only taken out here; Stop is called after the lock is released.
            servers = DetachServers();
        }

        timer?.Dispose();
        foreach (var server in servers)
        {
            StopServer(server);
        }
    }

    private bool IsCurrent(int generation)
    {
        return !_stopped && generation == _generation;
    }

    private void CheckNetworkChanges(object? state)
    {
        // If a slow check still holds the flag at 1 when the next tick fires, that tick is skipped
        // rather than queued.
        if (Interlocked.CompareExchange(ref _checking, 1, 0) != 0)
        {
            return;
        }

        try
        {
            int generation;
            lock (_lifecycleLock)
            {
                if (_stopped) return;
                generation = _generation;
            }
            PrintCurrentNetworkInfo(generation);
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.System, "dhcp network check failed", ex);
        }
        finally
        {
            Volatile.Write(ref _checking, 0);
        }
    }

    private void PrintCurrentNetworkInfo(int generation)
    {
        var nics = _getNetworkInterfaces();
        bool foundAdapter = false;
        foreach (var ni in nics)
        {
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet && ni.OperationalStatus == OperationalStatus.Up)
            {
                foundAdapter = true;
                GetFirstIPv4Address(ni, generation);
            }
        }

        // Any up Ethernet adapter keeps the existing servers; they are all stopped only when none
        // is found.
        if (foundAdapter)
        {
            return;
        }

        Dhcp.DhcpServer[] servers;
        lock (_lifecycleLock)
        {
            if (!IsCurrent(generation)) return;
            servers = DetachServers();
        }
        foreach (var server in servers)
        {
            StopServer(server);
        }
    }

    private void GetFirstIPv4Address(NetworkInterface ni, int generation)
    {
        var niId = ni.Id;
        lock (_lifecycleLock)
        {
            // Once servers exist, only the adapter that owns them is examined; other adapters are
            // skipped.
            if (!IsCurrent(generation) || _activeInterfaceId != null && _activeInterfaceId != niId)
            {
                return;
            }
        }

        var properties = ni.GetIPProperties();
        if (properties.UnicastAddresses == null || properties.GatewayAddresses == null)
        {
            return;
        }

        if (properties.GatewayAddresses.Any(gateway => gateway.Address.ToString() != "0.0.0.0"))
        {
            return;
        }

        var addresses = properties.UnicastAddresses
            .Select(address => address.Address)
            .Where(address =>
                address.AddressFamily == AddressFamily.InterNetwork &&
                address.ToString() != "127.0.0.1")
            .Distinct()
            .ToArray();
        foreach (var ip in addresses)
        {
            lock (_lifecycleLock)
            {
                if (!IsCurrent(generation)) break;
                // Example: initial set {A, B}, with A running. B is started on a later tick, while
                // a newly appeared address C is skipped because it is not in the initial set.
                if (_dhcpServers.ContainsKey(ip) || _dhcpServers.Count > 0 && !_initialAddresses.Contains(ip))
                {
                    continue;
                }
            }

            var server = new Dhcp.DhcpServer
            {
                Ip = ip,
                NetworkInterface = ni
            };
            NLogHelper.LogInfo(LogModuleType.System, $"dhcp start {ip}");
            try
            {
                server.Start();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.System, $"dhcp Exception {ip}", ex);
                StopServer(server);
                continue;
            }

            // The generation is checked again after Start, because StopTracking may have run
            // meanwhile; a stale server is stopped instead of kept.
            bool accepted;
            lock (_lifecycleLock)
            {
                accepted = IsCurrent(generation);
                if (accepted)
                {
                    // The first accepted server pins the active interface and the snapshot of its
                    // addresses.
                    if (_dhcpServers.Count == 0)
                    {
                        _activeInterfaceId = niId;
                        _initialAddresses = addresses.ToHashSet();
                    }
                    _dhcpServers.Add(ip, server);
                    _dhcpServerManager = server;
                }
            }

            if (!accepted)
            {
                StopServer(server);
                continue;
            }

            NLogHelper.LogInfo(LogModuleType.System, $"dhcp start end {ip}");
        }
    }

    private Dhcp.DhcpServer[] DetachServers()
    {
        var servers = _dhcpServers.Values.ToArray();
        _dhcpServers.Clear();
        _initialAddresses.Clear();
        _activeInterfaceId = null;
        _dhcpServerManager = null;
        return servers;
    }

    /// <summary>
    /// Failures are logged and not rethrown, so one failing server doesn't prevent the others from
    /// being stopped.
    /// </summary>
    private static void StopServer(Dhcp.DhcpServer server)
    {
        try
        {
            server.Stop();
            NLogHelper.LogInfo(LogModuleType.System, $"dhcp stop {server.Ip}");
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.System, $"dhcp stop failed {server.Ip}", ex);
        }
    }
}
