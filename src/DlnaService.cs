/*
 * Makes the server discoverable to DLNA/UPnP renderers through SSDP over raw IPv4 UDP. At start it
 * binds the SSDP port, joins the multicast group on every active non-loopback interface, and sends
 * an alive burst. It then repeats the alive announcement every 15 minutes and answers M-SEARCH
 * requests whose ST header it recognises. On shutdown it multicasts byebye and disposes the
 * socket. Every message carries the same UDN and the same five notification-type/USN pairs from
 * GetAllTypes. LOCATION points renderers at the device description on the server's HTTP port.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Hosting;

namespace NexusM.Services
{
    /// <summary>
    /// DLNA / UPnP Media Server — SSDP multicast discovery.
    /// Advertises NexusM on the LAN so DLNA renderers (TVs, VLC, Kodi) can auto-discover
    /// the server without manual URL entry.
    ///
    /// Uses raw UDP sockets.
    /// </summary>
    public class DlnaService : BackgroundService
    {
        private readonly ConfigService                        _config;
        private readonly Microsoft.Extensions.Logging.ILogger<DlnaService> _logger;

        // UUID is stable across restarts — same hash every time
        private static readonly string _udn    = BuildUdn();

        /// <summary>
        /// Standard SSDP port and IPv4 multicast group; the NOTIFY HOST header is built from both.
        /// </summary>
        private const int SsdpPort             = 1900;
        private static readonly IPAddress MulticastAddress = IPAddress.Parse("239.255.255.250");

        /// <summary>
        /// Returns the value computed once by the static initializer, so every caller in the
        /// process sees the same string.
        /// </summary>
        public static string Udn => _udn;

        /// <summary>
        /// Builds a stable, deterministic UDN based on machine name.
        /// </summary>
        private static string BuildUdn()
        {
            // The seed is the machine name plus a fixed suffix. An MD5 hash gives 16 bytes,
            // exactly what the Guid byte constructor needs. The same host name therefore always
            // gives the same UDN, while renaming the machine changes it.
            string seed = Environment.MachineName + "NexusM-DLNA-v1";
            var guid = new Guid(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(seed)));
            return guid.ToString("D");
        }

        public DlnaService(
            ConfigService config,
            Microsoft.Extensions.Logging.ILogger<DlnaService> logger)
        {
            _config = config;
            _logger = logger;
        }

        // ── Local IP detection (shared with other services) ──────────────────

        public static string GetLocalIpAddress()
        {
            try
            {
                // This resolves the IPv4 address of the interface the OS would use to reach
                // outside hosts, which is the address renderers and probe clients can reach.
                using var socket = new System.Net.Sockets.Socket(
                    System.Net.Sockets.AddressFamily.InterNetwork,
                    System.Net.Sockets.SocketType.Dgram,
                    System.Net.Sockets.ProtocolType.Udp);
                // Connecting a UDP socket sends no packet. It only makes the OS choose a route and
                // a local source address, which LocalEndPoint then reports.
                socket.Connect("8.8.8.8", 53);
                var ep = socket.LocalEndPoint as IPEndPoint;
                return ep?.Address.ToString() ?? "127.0.0.1";
            }
            catch
            {
                // If routing fails, for example with no default route, the fallback takes the
                // first IPv4 unicast address on any active non-loopback interface. If none exists,
                // it returns the loopback address.
                return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                             && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                             && !IPAddress.IsLoopback(a.Address))
                    .Select(a => a.Address.ToString())
                    .FirstOrDefault() ?? "127.0.0.1";
            }
        }

        // ── SSDP BackgroundService ────────────────────────────────────────────

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // When DLNA is disabled, the method returns before any socket is created, so nothing
            // is announced or answered.
            if (!_config.Config.Dlna.Enabled)
            {
                _logger.LogDebug("DLNA disabled — SSDP service not started.");
                return;
            }

            int    serverPort = _config.Config.Server.ServerPort;
            string localIp    = GetLocalIpAddress();
            // LOCATION always uses plain HTTP and ServerPort, even when HTTPS is enabled, unlike
            // the URL that DiscoveryService advertises.
            string location   = $"http://{localIp}:{serverPort}/dlna/device.xml";

            _logger.LogInformation("DLNA SSDP starting. UDN={Udn} Location={Location}", _udn, location);

            // Build SSDP multicast socket
            Socket? udpSocket = null;
            try
            {
                udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // A multicast TTL of 4 lets announcements cross only a few router hops, keeping
                // them near the local network.
                udpSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 4);

                var bindEp = new IPEndPoint(IPAddress.Any, SsdpPort);
                udpSocket.Bind(bindEp);
            }
            catch (Exception ex)
            {
                // If the port cannot be bound, the service ends quietly after disposing the
                // socket, and the rest of the host keeps running.
                _logger.LogWarning(ex, "DLNA: Failed to bind UDP socket on port {Port}. Another application may be using the port. DLNA discovery unavailable.", SsdpPort);
                udpSocket?.Dispose();
                return;
            }

            // Join multicast group explicitly per-NIC
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                         && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback))
            {
                try
                {
                    // Membership uses each interface's first IPv4 address, so multicast M-SEARCH
                    // requests arrive on every active adapter, not just the default one. An
                    // adapter with no IPv4 address is skipped.
                    var addr4 = nic.GetIPProperties().UnicastAddresses
                        .FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                    if (addr4 != null)
                    {
                        udpSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                            new MulticastOption(MulticastAddress, addr4.Address));
                    }
                }
                catch { /* non-fatal per-NIC */ }
            }

            // Send initial NOTIFY (alive) 3×
            for (int i = 0; i < 3; i++)
            {
                // The first alive burst is sent three times, 200 ms apart, because UDP multicast
                // may drop packets. The pause ignores shutdown, so a stop during the burst still
                // reaches the byebye and the socket's disposal below.
                await SendAliveAsync(udpSocket, location).ConfigureAwait(false);
                // Three sends of five messages with 50 ms gaps, plus two 200 ms pauses, take
                // roughly 3 × 250 + 400 = 1150 ms.
                if (i < 2) await Task.Delay(200).ConfigureAwait(false);
            }

            // Schedule re-announcements every 15 minutes
            _ = Task.Run(async () =>
            {
                // Fifteen minutes is well inside the 1800-second max-age each message advertises,
                // so renderers refresh the entry before it expires.
                using var timer = new PeriodicTimer(TimeSpan.FromMinutes(15));
                while (await timer.WaitForNextTickAsync(stoppingToken))
                    await SendAliveAsync(udpSocket, location).ConfigureAwait(false);
            }, stoppingToken);

            // The buffer is reused for every datagram, so only the first rx bytes of each receive
            // are decoded.
            byte[] buffer = new byte[4096];
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var (rx, remote) = await ReceiveFromAsync(udpSocket, buffer, stoppingToken);
                    // A negative count is the error signal from ReceiveFromAsync; those datagrams
                    // are skipped without logging.
                    if (rx <= 0 || remote == null) continue;

                    string msg = Encoding.UTF8.GetString(buffer, 0, rx);
                    // Only search requests are handled. NOTIFY traffic from other devices on the
                    // group is received and ignored.
                    if (msg.StartsWith("M-SEARCH", StringComparison.OrdinalIgnoreCase))
                    {
                        await HandleMSearchAsync(udpSocket, msg, remote, location).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    if (!stoppingToken.IsCancellationRequested)
                        _logger.LogDebug(ex, "DLNA SSDP receive error (non-fatal)");
                    await Task.Delay(500, stoppingToken).ConfigureAwait(false);
                }
            }

            // Send byebye on shutdown
            try { await SendByebyeAsync(udpSocket).ConfigureAwait(false); } catch { }
            udpSocket.Dispose();
            _logger.LogInformation("DLNA SSDP stopped.");
        }

        // ── SSDP message handling ─────────────────────────────────────────────

        private async Task HandleMSearchAsync(Socket socket, string msg,
            IPEndPoint requester, string location)
        {
            // Without an ST header, the request is dropped and no reply is sent.
            string? st = ExtractHeader(msg, "ST");
            if (st == null) return;

            // Respond to relevant ST targets
            IEnumerable<(string notificationType, string usn)> toSend = st switch
            {
                "ssdp:all"                                          => GetAllTypes(),
                "upnp:rootdevice"                                   => [("upnp:rootdevice",         $"uuid:{_udn}::upnp:rootdevice")],
                "urn:schemas-upnp-org:device:MediaServer:1"         => [("urn:schemas-upnp-org:device:MediaServer:1", $"uuid:{_udn}::urn:schemas-upnp-org:device:MediaServer:1")],
                "urn:schemas-upnp-org:service:ContentDirectory:1"   => [("urn:schemas-upnp-org:service:ContentDirectory:1", $"uuid:{_udn}::urn:schemas-upnp-org:service:ContentDirectory:1")],
                "urn:schemas-upnp-org:service:ConnectionManager:1"  => [("urn:schemas-upnp-org:service:ConnectionManager:1",  $"uuid:{_udn}::urn:schemas-upnp-org:service:ConnectionManager:1")],
                var s when s == $"uuid:{_udn}"                     => [($"uuid:{_udn}", $"uuid:{_udn}")],
                _                                                   => []
            };

            // Random delay 0–100ms before responding
            await Task.Delay(Random.Shared.Next(0, 100));

            // For unmatched ST values, the loop does nothing, but the random delay above has still
            // been spent.
            foreach (var (nt, usn) in toSend)
            {
                // DATE uses the "R" (RFC 1123) format in UTC. The max-age matches the one in
                // NOTIFY messages, so search replies and announcements agree on cache lifetime.
                string response =
                    $"HTTP/1.1 200 OK\r\n" +
                    $"CACHE-CONTROL: max-age=1800\r\n" +
                    $"DATE: {DateTime.UtcNow:R}\r\n" +
                    $"EXT:\r\n" +
                    $"LOCATION: {location}\r\n" +
                    $"SERVER: NexusM/2026.05 UPnP/1.0 NexusM/1.0\r\n" +
                    $"ST: {nt}\r\n" +
                    $"USN: {usn}\r\n\r\n";

                byte[] payload = Encoding.UTF8.GetBytes(response);
                // The send is synchronous and unicast back to the requester. A failed send is
                // swallowed, so the remaining types are still tried.
                try { socket.SendTo(payload, requester); } catch { }
                // An ssdp:all reply therefore spreads five datagrams over about 250 ms, after the
                // 0–99 ms initial delay that Random.Shared.Next(0, 100) gives.
                await Task.Delay(50); // inter-response delay
            }
        }

        private Task SendAliveAsync(Socket socket, string location)
        {
            return SendNotifyAsync(socket, "ssdp:alive", location);
        }

        private Task SendByebyeAsync(Socket socket)
        {
            // The byebye goes through the same five-message path as alive, with NTS set to
            // ssdp:byebye and no location.
            return SendNotifyAsync(socket, "ssdp:byebye", "");
        }

        private async Task SendNotifyAsync(Socket socket, string nts, string location)
        {
            // Announcements go to the multicast group on the SSDP port, not to any single
            // renderer.
            var multicast = new IPEndPoint(MulticastAddress, SsdpPort);
            foreach (var (nt, usn) in GetAllTypes())
            {
                string msg =
                    $"NOTIFY * HTTP/1.1\r\n" +
                    $"HOST: {MulticastAddress}:{SsdpPort}\r\n" +
                    $"CACHE-CONTROL: max-age=1800\r\n" +
                    $"LOCATION: {location}\r\n" +
                    $"NT: {nt}\r\n" +
                    $"NTS: {nts}\r\n" +
                    $"SERVER: NexusM/2026.05 UPnP/1.0 NexusM/1.0\r\n" +
                    $"USN: {usn}\r\n\r\n";

                // Each of the five messages is sent separately, 50 ms apart, so one announcement
                // takes about 250 ms.
                byte[] payload = Encoding.UTF8.GetBytes(msg);
                try { socket.SendTo(payload, multicast); } catch { }
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// The first pair is the device uuid on its own. The other four use the USN form
        /// uuid::type, which is what the M-SEARCH switch returns for the matching ST.
        /// </summary>
        private static (string notificationType, string usn)[] GetAllTypes() =>
        [
            ($"uuid:{_udn}",                          $"uuid:{_udn}"),
            ($"upnp:rootdevice",                      $"uuid:{_udn}::upnp:rootdevice"),
            ($"urn:schemas-upnp-org:device:MediaServer:1",       $"uuid:{_udn}::urn:schemas-upnp-org:device:MediaServer:1"),
            ($"urn:schemas-upnp-org:service:ContentDirectory:1", $"uuid:{_udn}::urn:schemas-upnp-org:service:ContentDirectory:1"),
            ($"urn:schemas-upnp-org:service:ConnectionManager:1",$"uuid:{_udn}::urn:schemas-upnp-org:service:ConnectionManager:1")
        ];

        /// <summary>
        /// The first line whose trimmed start is the header name plus a colon wins, compared
        /// case-insensitively. For example, "st: ssdp:all\r" returns "ssdp:all" after the \r and
        /// spaces are trimmed.
        /// </summary>
        private static string? ExtractHeader(string msg, string header)
        {
            foreach (var line in msg.Split('\n'))
            {
                var trimmed = line.TrimStart();
                if (trimmed.StartsWith($"{header}:", StringComparison.OrdinalIgnoreCase))
                    return trimmed[(header.Length + 1)..].Trim(['\r', ' ']);
            }
            return null;
        }

        private static async Task<(int bytesRead, IPEndPoint? remote)> ReceiveFromAsync(
            Socket socket, byte[] buffer, CancellationToken ct)
        {
            // The receive ends when the token is cancelled, so shutdown reaches the byebye; any
            // socket error becomes (-1, null) instead of an exception.
            try
            {
                // The endpoint argument only sets the address family. The sender's real address
                // comes back in RemoteEndPoint.
                var received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), ct);
                return (received.ReceivedBytes, received.RemoteEndPoint as IPEndPoint);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { return (-1, null); }
        }
    }
}
