using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using DriverLib;
using Xunit;
using static Ixledor.UPnp.Tests.Client;

namespace Ixledor.UPnp.Tests
{
    /// <summary>
    /// The upstream gateway is Debian's miniupnpd on 127.0.0.1, reporting 1.2.3.4 as its external
    /// address; the gateway under test runs on 127.0.0.2 so that its search does not find itself.
    /// </summary>
    public class NextHopTests
    {
        const string Iface = "127.0.0.2";

        static Process StartUpstream()
        {
            string config = Path.GetTempFileName();
            File.WriteAllLines(config, new[] { "ext_ifname=lo", "listening_ip=lo", "port=5555", "secure_mode=no", "ext_ip=1.2.3.4",
                "force_igd_desc_v1=yes", "enable_natpmp=no", "allow 1024-65535 127.0.0.0/8 1024-65535" });
            Process upstream = Process.Start(new ProcessStartInfo("miniupnpd", "-d -f " + config) { RedirectStandardOutput = true, RedirectStandardError = true });
            upstream.BeginOutputReadLine();
            upstream.BeginErrorReadLine();
            Assert.NotNull(WaitFor(() =>
            {
                try
                {
                    new TcpClient("127.0.0.1", 5555).Dispose();
                    return upstream;
                }
                catch (SocketException)
                {
                    return null;
                }
            }));
            File.Delete(config);
            return upstream;
        }

        [Fact]
        public void ExternalAddressComesFromTheNextHop()
        {
            Process upstream = StartUpstream();
            try
            {
                Assert.True(ConnUPnP.Start(Iface));
                Assert.Null(ConnUPnP.getNextHopNatService());
                Assert.Equal("", Call(Iface, "GetExternalIPAddress").Out("NewExternalIPAddress"));

                Assert.True(ConnUPnP.Start(Iface, new ConnUPnPService(), "127.0.0.1"));
                Assert.NotNull(WaitFor(ConnUPnP.getNextHopNatService));
                Assert.Equal("1.2.3.4", Call(Iface, "GetExternalIPAddress").Out("NewExternalIPAddress"));

                // With the upstream gone the call fails: the gateway answers the address it stored
                // and searches again, and finds the upstream once it is back.
                upstream.Kill();
                upstream.WaitForExit();
                Assert.Equal("1.2.3.4", Call(Iface, "GetExternalIPAddress").Out("NewExternalIPAddress"));
                Assert.Null(ConnUPnP.getNextHopNatService());
                upstream = StartUpstream();
                Assert.NotNull(WaitFor(ConnUPnP.getNextHopNatService));

                // Stop drops the control point with the service it found; a reset then searches anew.
                ConnUPnP.Stop();
                ConnUPnP.resetNextHopNatService();
                Assert.NotNull(WaitFor(ConnUPnP.getNextHopNatService));
            }
            finally
            {
                upstream.Kill();
                ConnUPnP.Stop();
            }
        }
    }
}
