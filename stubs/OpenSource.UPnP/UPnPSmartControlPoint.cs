// Stand-in for the OpenSource.UPnP library, which no registry here serves: only what the gateway calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace OpenSource.UPnP
{
    /// <summary>
    /// Searches devices by unicast M-SEARCH, reads the description of each answer and hands each
    /// root device to the handler once, until it is force-disposed.
    /// </summary>
    public class UPnPSmartControlPoint
    {
        public delegate void DeviceHandler(UPnPSmartControlPoint sender, UPnPDevice device);

        internal static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        private DeviceHandler handler;
        private Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private HashSet<string> handedOut = new HashSet<string>();

        public UPnPSmartControlPoint(DeviceHandler handler)
        {
            this.handler = handler;
            // This stub sends no multicast search and ignores NOTIFY messages, so it finds only
            // devices that UnicastSearch asks for. The library's control point searches by
            // multicast and follows advertisements on its own.
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            new Thread(Receive) { IsBackground = true }.Start();
        }

        public void UnicastSearch(IPAddress address)
        {
            string search = "M-SEARCH * HTTP/1.1\r\nHOST: " + address + ":1900\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: upnp:rootdevice\r\n\r\n";
            socket.SendTo(Encoding.ASCII.GetBytes(search), new IPEndPoint(address, 1900));
        }

        public void ForceDisposeDevice(UPnPDevice device)
        {
            lock (handedOut)
            {
                handedOut.Remove(device.UniqueDeviceName);
            }
        }

        public void Stop()
        {
            socket.Close();
        }

        /// <summary>
        /// Waits for one SSDP message; null once the socket is closed.
        /// </summary>
        internal static string Receive(Socket udp, ref EndPoint sender)
        {
            byte[] buffer = new byte[4096];
            try
            {
                return Encoding.ASCII.GetString(buffer, 0, udp.ReceiveFrom(buffer, ref sender));
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static string Header(string message, string name)
        {
            Match header = Regex.Match(message, "^" + name + @":\s*(\S+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            return header.Success ? header.Groups[1].Value : null;
        }

        private void Receive()
        {
            while (true)
            {
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                string answer = Receive(socket, ref sender);
                if (answer == null)
                {
                    return; // Stop closed the socket
                }
                string location = Header(answer, "LOCATION");
                if (location == null)
                {
                    continue;
                }
                try
                {
                    XElement root = XDocument.Parse(Http.GetStringAsync(location).Result).Root;
                    UPnPDevice device = ReadDevice(root.Element(root.Name.Namespace + "device"), location);
                    lock (handedOut)
                    {
                        if (!handedOut.Add(device.UniqueDeviceName))
                        {
                            continue;
                        }
                    }
                    handler(this, device);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
        }

        private static UPnPDevice ReadDevice(XElement element, string location)
        {
            XNamespace ns = element.Name.Namespace;
            UPnPDevice device = new UPnPDevice();
            device.DeviceURN = (string)element.Element(ns + "deviceType");
            device.UniqueDeviceName = ((string)element.Element(ns + "UDN")).Replace("uuid:", "");
            device.LocationURL = location;
            foreach (XElement s in element.Elements(ns + "serviceList").Elements(ns + "service"))
            {
                // This stub reads only the device description, so found services have no actions
                // or state variables. The library also fetches each service's SCPD.
                UPnPService service = new UPnPService(1, (string)s.Element(ns + "serviceId"), (string)s.Element(ns + "serviceType"), true, null);
                service.ControlURL = new Uri(new Uri(location), (string)s.Element(ns + "controlURL")).ToString();
                device.AddService(service);
            }
            foreach (XElement d in element.Elements(ns + "deviceList").Elements(ns + "device"))
            {
                device.AddDevice(ReadDevice(d, location));
            }
            return device;
        }
    }
}
