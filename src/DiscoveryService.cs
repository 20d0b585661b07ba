/*
 * Answers UDP discovery probes on the local network. A background loop binds one fixed port on all
 * IPv4 interfaces and waits for datagrams. When a probe arrives, it sends the reply prefix plus
 * the server's base URL straight back to the sender. The URL is built once at startup from config
 * and from the IPv4 address that DlnaService.GetLocalIpAddress picks. On shutdown, a token
 * callback closes the socket so the pending receive ends and the loop exits.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Hosting;
using NexusM.Models;

namespace NexusM.Services
{
    public class DiscoveryService : BackgroundService
    {
        /// <summary>
        /// Clients probe this port; it is separate from the SSDP port used by DlnaService.
        /// </summary>
        private const int DiscoveryPort = 8180;
        private const string RequestMsg = "NexusM-Discovery";
        /// <summary>
        /// The reply is this prefix followed directly by the URL with no separator, so clients take
        /// everything after the colon as the address.
        /// </summary>
        private const string ResponsePrefix = "NexusM-Server:";
        private readonly ConfigService _configService;
        private readonly ILogger<DiscoveryService> _logger;

        public DiscoveryService(ConfigService configService, ILogger<DiscoveryService> logger)
        {
            _configService = configService;
            _logger        = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var cfg = _configService.Config;

            // Build the reply payload once
            string serverUrl = cfg.Https.Enabled
                ? $"https://{DlnaService.GetLocalIpAddress()}:{cfg.Https.HttpsPort}"
                : $"http://{DlnaService.GetLocalIpAddress()}:{cfg.Server.ServerPort}";
            byte[] replyPayload = Encoding.UTF8.GetBytes(ResponsePrefix + serverUrl);

            _logger.LogInformation(
                "NexusM Discovery: listening on UDP port {Port}, will advertise {Url}",
                DiscoveryPort, serverUrl);

            using UdpClient udp = new UdpClient();
            // ReuseAddress must be set before Bind to take effect; setting it afterwards would not
            // let the port be shared.
            udp.Client.SetSocketOption(
                SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
            udp.EnableBroadcast = true;

            // Cancel the blocking ReceiveAsync when shutdown is requested
            stoppingToken.Register(() => udp.Close());

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    UdpReceiveResult result = await udp.ReceiveAsync(stoppingToken);
                    // Trim drops surrounding whitespace, so a probe sent with a trailing newline
                    // still matches; the comparison below is exact and case-sensitive.
                    string received = Encoding.UTF8.GetString(result.Buffer).Trim();

                    if (received != RequestMsg) continue;

                    _logger.LogDebug(
                        "Discovery probe from {Remote} — sending reply: {Url}",
                        result.RemoteEndPoint, serverUrl);

                    // The reply is unicast to the sender's own address and port, not broadcast, so
                    // only the prober sees it.
                    await udp.SendAsync(replyPayload, replyPayload.Length, result.RemoteEndPoint);
                }
                catch (OperationCanceledException)
                {
                    break; // normal shutdown path
                }
                catch (SocketException sex) when (stoppingToken.IsCancellationRequested)
                {
                    // This filter only matches once cancellation was requested; a socket error
                    // during normal running falls through to the general handler.
                    _logger.LogDebug("Discovery socket closed on shutdown: {Msg}", sex.Message);
                    break; // socket disposed by Close() — clean exit
                }
                catch (Exception ex)
                {
                    // Unexpected errors are logged and followed by a one-second pause, so a
                    // repeating failure cannot spin the loop.
                    _logger.LogWarning(ex, "Discovery: error receiving/sending packet");
                    await Task.Delay(1000, stoppingToken).ConfigureAwait(false);
                }
            }

            _logger.LogInformation("NexusM Discovery service stopped.");
        }
    }
}
