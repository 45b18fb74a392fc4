using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Janus.Discovery;
using Xunit;

namespace AVSwitchSharp.Tests
{
    // UPnP discovery, against a device on a second loopback address
    public class DiscoveryTests
    {
        /// <summary>
        /// Every element holds a distinct value, so the ordered comparison below catches a field
        /// read from the wrong element.
        /// </summary>
        private const string DESCRIPTION =
            "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device>" +
            "<deviceType>urn:schemas-upnp-org:device:MediaRenderer:1</deviceType><friendlyName>Lounge</friendlyName>" +
            "<manufacturer>AVPro</manufacturer><manufacturerURL>http://avpro.example/</manufacturerURL>" +
            "<modelDescription>Matrix switcher</modelDescription><modelName>AC-MX1616</modelName>" +
            "<modelNumber>1616</modelNumber><serialNumber>SN42</serialNumber><UDN>uuid:1234</UDN></device></root>";

        [Fact]
        public void DiscoveryFetchesTheDescriptionOfADeviceThatAnswersAndStops()
        {
            IPAddress deviceAddress = IPAddress.Parse("127.0.0.2");
            // The device shares port 1900 with the searcher: it listens on its own address and answers from another socket
            using (var descriptionServer = new LoopbackHttpServer(deviceAddress, request => "Content-Type: text/xml\r\n\r\n" + DESCRIPTION))
            using (var device = new UdpClient())
            using (var answers = new UdpClient(new IPEndPoint(deviceAddress, 0)))
            {
                // The option has to be set before Bind for the device to share port 1900 with the
                // searcher.
                device.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                device.Client.Bind(new IPEndPoint(deviceAddress, 1900));
                Task.Run(() =>
                {
                    // Receive overwrites this with the sender's endpoint, and the answer goes back
                    // to that endpoint.
                    var searcher = new IPEndPoint(IPAddress.Any, 0);
                    // Datagrams that are not an M-SEARCH are read and skipped.
                    while (!Encoding.ASCII.GetString(device.Receive(ref searcher)).StartsWith("M-SEARCH"))
                    {
                    }
                    // The reply gives LOCATION, the description URL the discoverer then fetches,
                    // and echoes the searched target in ST.
                    byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nLOCATION: " +
                        descriptionServer.Url("/description.xml") + "\r\nST: upnp:rootdevice\r\n\r\n");
                    // Sent from the second socket on an ephemeral port, not from port 1900.
                    answers.Send(answer, answer.Length, searcher);
                });

                var discoverer = new UpnpDiscoverer { SearchAddress = "127.0.0.2" };
                UpnpDevice found = null;
                // Set by the handler, which may run on another thread; the test waits on this
                // rather than polling found.
                var discovered = new ManualResetEventSlim();
                discoverer.DeviceDiscovered += (from, theDevice) =>
                {
                    found = theDevice;
                    discovered.Set();
                };
                discoverer.StartDiscovery("upnp:rootdevice");

                // Five seconds must cover the search, the reply and the description fetch
                // together.
                Assert.True(discovered.Wait(5000));
                // Finding a device does not end discovery.
                Assert.True(discoverer.DiscoveryOn);
                Assert.Equal(new[] { "urn:schemas-upnp-org:device:MediaRenderer:1", "Lounge", "AVPro", "http://avpro.example/",
                    "Matrix switcher", "AC-MX1616", "1616", "SN42", "uuid:1234", "127.0.0.2" },
                    new[] { found.DeviceType, found.FriendlyName, found.Manufacturer, found.ManufacturerUrl, found.ModelDescription,
                        found.ModelName, found.ModelNumber, found.SerialNumber, found.Udn, found.Ip });

                discoverer.StopDiscovery();
                Assert.False(discoverer.DiscoveryOn);
            }
        }
    }
}
