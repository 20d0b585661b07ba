/*
 * Integration tests that start the real host through TestHost with a given NexusM.conf and check
 * its effects: database and certificate files, the metrics file written in the background, the UDP
 * discovery reply, and the SSDP answer together with the device description its LOCATION points
 * to. Each test disposes its host so the next start can rebind the fixed ports.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NexusM.Services;

namespace NexusM.Tests;

public class ServerTests
{
    [Fact]
    public void Start_CreatesDatabases_GeneratesCertificateOnce()
    {
        using (TestHost.Start("[Https]\nEnabled = true"))
        {
            foreach (var db in new[] { "music.db", "videos.db", "ebooks.db" })
                Assert.True(File.Exists(Path.Combine(TestHost.ProgramDir, "data", db)), db);
        }
        var pfx = Path.Combine(TestHost.ProgramDir, "certs", "nexusm.pfx");
        var generated = File.ReadAllBytes(pfx);

        // With clean: false the certs folder from the first start survives, so equal bytes show
        // the existing pfx is reused rather than regenerated.
        using (TestHost.Start("[Https]\nEnabled = true", clean: false))
            Assert.Equal(generated, File.ReadAllBytes(pfx));
    }

    [Fact]
    public async Task Metrics_AppendsAPointEveryFifteenSeconds()
    {
        using var host = TestHost.Start("");
        var metrics = Path.Combine("assets", "metrics", "metrics.json");

        // Waits up to 25 seconds for the first point; the path is relative to the current
        // directory.
        Assert.True(await TestHost.WaitFor(() => File.Exists(metrics), 25));
        // Only the first element of the JSON array is checked.
        var point = JsonDocument.Parse(File.ReadAllText(metrics)).RootElement[0];
        foreach (var key in new[] { "ts", "cpu", "ramUsed", "ramTotal", "procCpu", "procRamMb", "netTxMbps", "netRxMbps" })
            Assert.True(point.TryGetProperty(key, out _), key);
        Assert.True(point.GetProperty("ramTotal").GetInt32() > 0);
    }

    [Fact]
    public async Task Discovery_AnswersTheProbe_IgnoresOtherDatagrams()
    {
        using var host = TestHost.Start("[Server]\nServerPort = 8390");
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var server = new IPEndPoint(IPAddress.Loopback, 8180);
        // Waits until /proc/net/udp shows the port bound, so the datagrams below are not sent
        // before the listener exists.
        Assert.True(await TestHost.UdpPortBound(8180));

        await udp.SendAsync(Encoding.UTF8.GetBytes("NexusM-Hello"), server);
        // A datagram with other text must get no reply within one second.
        Assert.Null(await ReceiveAsync(udp, 1000));

        // The probe is padded with a leading space and trailing newline, so a reply here means the
        // surrounding whitespace is tolerated.
        await udp.SendAsync(Encoding.UTF8.GetBytes(" NexusM-Discovery\n"), server);
        var reply = await ReceiveAsync(udp, 3000);
        Assert.NotNull(reply);
        // The advertised URL must end with the ServerPort from the conf, 8390.
        Assert.Matches(@"^NexusM-Server:http://[\d.]+:8390$", reply);
    }

    [Fact]
    public async Task Dlna_AnswersMSearchWithMatchingTarget_IgnoresOneWithoutST()
    {
        using var host = TestHost.Start("[Server]\nServerPort = 8390\n[Dlna]\nEnabled = true");
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var ssdp = new IPEndPoint(IPAddress.Loopback, 1900);
        Assert.True(await TestHost.UdpPortBound(1900));

        // This first search has no ST line, so exactly one reply is expected for the pair; the
        // null check below confirms no second one arrives.
        await udp.SendAsync(Encoding.UTF8.GetBytes("M-SEARCH * HTTP/1.1\r\nMAN: \"ssdp:discover\"\r\n\r\n"), ssdp);
        await udp.SendAsync(Encoding.UTF8.GetBytes("M-SEARCH * HTTP/1.1\r\nMAN: \"ssdp:discover\"\r\nST: upnp:rootdevice\r\n\r\n"), ssdp);

        var reply = await ReceiveAsync(udp, 5000);
        Assert.NotNull(reply);
        Assert.Contains("\r\nST: upnp:rootdevice\r\n", reply);
        Assert.Contains($"\r\nUSN: uuid:{DlnaService.Udn}::upnp:rootdevice\r\n", reply);
        var location = Regex.Match(reply, @"\r\nLOCATION: (http://[\d.]+:8390/dlna/device.xml)\r\n");
        Assert.True(location.Success);
        Assert.Null(await ReceiveAsync(udp, 1000));

        // The description at LOCATION names the same device as the USNs.
        var description = await host.CreateClient().GetAsync(new Uri(location.Groups[1].Value).AbsolutePath);
        Assert.Equal(HttpStatusCode.OK, description.StatusCode);
        Assert.Equal("text/xml", description.Content.Headers.ContentType!.MediaType);
        XNamespace upnp = "urn:schemas-upnp-org:device-1-0";
        var device = XDocument.Parse(await description.Content.ReadAsStringAsync()).Root!.Element(upnp + "device")!;
        Assert.Equal(("urn:schemas-upnp-org:device:MediaServer:1", $"uuid:{DlnaService.Udn}"),
            ((string?)device.Element(upnp + "deviceType"), (string?)device.Element(upnp + "UDN")));
    }

    /// <summary>
    /// Returns null instead of throwing when nothing arrives within timeoutMs, which lets tests
    /// assert silence.
    /// </summary>
    private static async Task<string?> ReceiveAsync(UdpClient udp, int timeoutMs)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        try { return Encoding.UTF8.GetString((await udp.ReceiveAsync(cts.Token)).Buffer); }
        catch (OperationCanceledException) { return null; }
    }
}
