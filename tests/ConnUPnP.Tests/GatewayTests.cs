using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;
using static Ixledor.UPnp.Tests.Client;

namespace Ixledor.UPnp.Tests
{
    public class GatewayTests : IDisposable
    {
        const string Iface = "127.0.0.1";

        public GatewayTests()
        {
            // xUnit builds a new instance for every test, so this Start and the Stop in Dispose
            // bracket each test individually.
            Assert.True(ConnUPnP.Start(Iface));
        }

        public void Dispose()
        {
            ConnUPnP.Stop();
        }

        static string Udn()
        {
            // Reads the device's UDN from the description on port 5000; tests use it both to
            // compare identity and to probe whether the server still answers.
            return Find(Get("http://" + Iface + ":5000/device.xml"), "UDN").Value;
        }

        [Fact]
        public void SearchFindsTheDescriptionTree()
        {
            using Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Without the 2000 ms timeout, Receive would block forever if the gateway never
            // replied.
            socket.ReceiveTimeout = 2000;
            // Sends the search straight to port 1900 on the interface, asking for the Service type
            // rather than all devices.
            socket.SendTo(Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 127.0.0.1:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: " + Service + "\r\n\r\n"), new IPEndPoint(IPAddress.Parse(Iface), 1900));
            byte[] buffer = new byte[2048];
            string answer = Encoding.ASCII.GetString(buffer, 0, socket.Receive(buffer));
            Assert.Contains("ST: " + Service + "\r\n", answer);
            Assert.Contains("CACHE-CONTROL: max-age=900\r\n", answer);
            // Single requires exactly one LOCATION header, and Substring(10) drops the
            // 10-character "LOCATION: " prefix.
            string location = answer.Split("\r\n").Single(l => l.StartsWith("LOCATION: ")).Substring(10);

            XElement root = Get(location).Root;
            XNamespace ns = root.Name.Namespace;
            string[] types = root.Descendants(ns + "deviceType").Select(e => e.Value).ToArray();
            Assert.Equal(new[] { "InternetGatewayDevice", "WANDevice", "WANConnectionDevice" }.Select(t => "urn:schemas-upnp-org:device:" + t + ":1"), types);
            XElement service = root.Descendants(ns + "service").Single();
            Assert.Equal(Service, service.Element(ns + "serviceType").Value);
            // service.Parent is the serviceList and its Parent is the owning device, so the only
            // service must sit in the innermost WANConnectionDevice.
            Assert.Equal(types[2], service.Parent.Parent.Element(ns + "deviceType").Value);

            // SCPDURL may be relative, so it is resolved against the description's location.
            XDocument scpd = Get(new Uri(new Uri(location), service.Element(ns + "SCPDURL").Value).ToString());
            Assert.Equal(11, scpd.Descendants().Count(e => e.Name.LocalName == "action"));
            Assert.Equal(17, scpd.Descendants().Count(e => e.Name.LocalName == "stateVariable"));
        }

        [Fact]
        public void ConnectionTypeIsSetAndAnswered()
        {
            Call(Iface, "SetConnectionType", "NewConnectionType", "IP_Routed");
            XElement info = Call(Iface, "GetConnectionTypeInfo");
            Assert.Equal("IP_Routed", info.Out("NewConnectionType"));
            Assert.Equal("Unconfigured,IP_Routed,IP_Bridged", info.Out("NewPossibleConnectionTypes"));
        }

        [Fact]
        public void ConnectionCountsUptimeUntilTerminated()
        {
            Call(Iface, "RequestConnection");
            // Waiting just over a second lets the reported uptime reach at least 1.
            Thread.Sleep(1100);
            XElement status = Call(Iface, "GetStatusInfo");
            Assert.Equal("Connected", status.Out("NewConnectionStatus"));
            Assert.Equal("ERROR_NONE", status.Out("NewLastConnectionError"));
            Assert.True(uint.Parse(status.Out("NewUptime")) >= 1);

            Call(Iface, "ForceTermination");
            status = Call(Iface, "GetStatusInfo");
            Assert.Equal("Disconnected", status.Out("NewConnectionStatus"));
            Assert.Equal("0", status.Out("NewUptime"));
        }

        [Fact]
        public void NatIsEnabledWithoutRsip()
        {
            XElement status = Call(Iface, "GetNATRSIPStatus");
            Assert.Equal("0", status.Out("NewRSIPAvailable"));
            Assert.Equal("1", status.Out("NewNATEnabled"));
        }

        static string[] Mapping(string protocol, string internalPort)
        {
            // Arguments are name/value pairs in alternation: an empty remote host, external port
            // 18080 and lease 0.
            return new[] { "NewRemoteHost", "", "NewExternalPort", "18080", "NewProtocol", protocol, "NewInternalPort", internalPort,
                "NewInternalClient", "127.0.0.1", "NewEnabled", "1", "NewPortMappingDescription", "test", "NewLeaseDuration", "0" };
        }

        static string[] Key(string protocol)
        {
            // Take(6) keeps the first three pairs (RemoteHost, ExternalPort, Protocol), which
            // identify an entry; Key("UDP") yields "", 18080, UDP.
            return Mapping(protocol, "").Take(6).ToArray();
        }

        [Fact]
        public void PortMappingsAreAddedListedLookedUpAndDeleted()
        {
            Call(Iface, "AddPortMapping", Mapping("TCP", "8080"));
            Call(Iface, "AddPortMapping", Mapping("UDP", "8080"));
            // The same RemoteHost, ExternalPort and Protocol replace the entry.
            Call(Iface, "AddPortMapping", Mapping("TCP", "8081"));

            // Index 0 still holds TCP, now with internal port 8081, so the replacement kept its
            // slot and added no third entry.
            XElement first = Call(Iface, "GetGenericPortMappingEntry", "NewPortMappingIndex", "0");
            Assert.Equal("18080 TCP 127.0.0.1:8081 test", first.Out("NewExternalPort") + " " + first.Out("NewProtocol") + " "
                + first.Out("NewInternalClient") + ":" + first.Out("NewInternalPort") + " " + first.Out("NewPortMappingDescription"));
            Assert.Equal("UDP", Call(Iface, "GetGenericPortMappingEntry", "NewPortMappingIndex", "1").Out("NewProtocol"));
            // 713 reports an index past the end, confirming only two entries exist.
            Assert.Equal("713", Call(Iface, "GetGenericPortMappingEntry", "NewPortMappingIndex", "2").Out("errorCode"));

            Assert.Equal("8080", Call(Iface, "GetSpecificPortMappingEntry", Key("UDP")).Out("NewInternalPort"));
            Call(Iface, "DeletePortMapping", Key("TCP"));
            Call(Iface, "DeletePortMapping", Key("UDP"));
            // With both keys deleted, the list is empty and even index 0 is out of range.
            Assert.Equal("713", Call(Iface, "GetGenericPortMappingEntry", "NewPortMappingIndex", "0").Out("errorCode"));
        }

        [Fact]
        public void MissingMappingsAndBadProtocolsAreRefused()
        {
            XElement error = Call(Iface, "GetSpecificPortMappingEntry", Key("TCP"));
            Assert.Equal("714 NoSuchEntryInArray", error.Out("errorCode") + " " + error.Out("errorDescription"));
            Assert.Equal("714", Call(Iface, "DeletePortMapping", Key("TCP")).Out("errorCode"));
            // An unknown protocol is refused with 600 rather than stored.
            Assert.Equal("600", Call(Iface, "AddPortMapping", Mapping("XYZ", "8080")).Out("errorCode"));
        }

        [Fact]
        public void RestartKeepsTheSameDevice()
        {
            string udn = Udn();
            // The UDN must survive Stop and Start within the same process.
            ConnUPnP.Stop();
            Assert.True(ConnUPnP.Start(Iface));
            Assert.Equal(udn, Udn());
        }

        [Fact]
        public void StartOnABadAddressFails()
        {
            // An unparseable address makes Start return false instead of throwing.
            Assert.False(ConnUPnP.Start("not-an-address"));
        }

        [Fact]
        public void MainServesUntilEndOfInput()
        {
            TextReader input = Console.In;
            TextWriter output = Console.Out;
            StringWriter printed = new StringWriter();
            // Empty input lets Main hit end of input at once and return.
            Console.SetIn(new StringReader(""));
            Console.SetOut(printed);
            try
            {
                // Main is private and static, so it is reached by reflection and given the
                // interface as its only argument.
                typeof(ConnUPnP).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { Iface } });
            }
            finally
            {
                // The real console streams are restored even if Main throws.
                Console.SetIn(input);
                Console.SetOut(output);
            }
            Assert.Contains("http://127.0.0.1:5000/device.xml", printed.ToString());
            // Once Main returns, the server no longer answers, so fetching the description must
            // fail.
            Assert.ThrowsAny<Exception>(() => Udn());
        }
    }
}
