using Microsoft.AspNetCore.Mvc;
using NexusM.Services;

namespace NexusM.Controllers;

/// <summary>
/// The UPnP device description at the LOCATION that DlnaService's SSDP messages hand out; its UDN
/// is the one the USNs carry.
/// </summary>
[ApiController]
public class DlnaController : ControllerBase
{
    [HttpGet("dlna/device.xml")]
    public ContentResult DeviceDescription() => Content($"""
        <?xml version="1.0"?>
        <root xmlns="urn:schemas-upnp-org:device-1-0">
          <specVersion><major>1</major><minor>0</minor></specVersion>
          <device>
            <deviceType>urn:schemas-upnp-org:device:MediaServer:1</deviceType>
            <friendlyName>NexusM</friendlyName>
            <manufacturer>NexusM</manufacturer>
            <modelName>NexusM Media Server</modelName>
            <UDN>uuid:{DlnaService.Udn}</UDN>
          </device>
        </root>
        """, "text/xml");
}
