// Stand-in for the OpenSource.UPnP library, which no registry here serves: only what the gateway calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace OpenSource.UPnP
{
    /// <summary>
    /// A device of a tree. A root device, once started, serves its description and the SOAP
    /// control of its services over HTTP, and answers SSDP searches sent to its address.
    /// </summary>
    public class UPnPDevice
    {
        private int lifetime;
        private HttpListener listener;
        private Socket ssdp;

        public object Icon { get; set; }
        public bool HasPresentation { get; set; }
        public string PresentationURL { get; set; }
        public string FriendlyName { get; set; }
        public string Manufacturer { get; set; }
        public string ManufacturerURL { get; set; }
        public string ModelName { get; set; }
        public string ModelDescription { get; set; }
        public Uri ModelURL { get; set; }
        public string ModelNumber { get; set; }
        public string UniqueDeviceName { get; set; }
        public string DeviceURN { get; internal set; }
        public string LocationURL { get; internal set; }
        public List<UPnPDevice> EmbeddedDevices { get; } = new List<UPnPDevice>();
        internal List<UPnPService> Services = new List<UPnPService>();

        public string StandardDeviceType
        {
            set { DeviceURN = "urn:schemas-upnp-org:device:" + value + ":1"; }
        }

        public static UPnPDevice CreateRootDevice(int lifetime, double version, string webRoot)
        {
            return new UPnPDevice { lifetime = lifetime };
        }

        public void AddService(UPnPService service)
        {
            Services.Add(service);
        }

        public void AddDevice(UPnPDevice device)
        {
            EmbeddedDevices.Add(device);
        }

        public UPnPService[] GetServices(string serviceURN)
        {
            return Services.Where(s => s.ServiceURN == serviceURN).ToArray();
        }

        private IEnumerable<UPnPDevice> Tree()
        {
            return EmbeddedDevices.SelectMany(d => d.Tree()).Prepend(this);
        }

        /// <summary>
        /// Gives each service of the tree its description, control and event URLs.
        /// </summary>
        public void setupsession()
        {
            int n = 0;
            foreach (UPnPService service in Tree().SelectMany(d => d.Services))
            {
                service.SCPDURL = "/service/" + n + "/scpd.xml";
                service.ControlURL = "/service/" + n + "/control";
                service.EventURL = "/service/" + n + "/event";
                n++;
            }
        }

        /// <summary>
        /// Serves HTTP on the endpoint and answers SSDP searches on its address, port 1900. A bind
        /// that fails throws.
        /// </summary>
        public void StartDevice(IPEndPoint endPoint)
        {
            foreach (UPnPDevice device in Tree())
            {
                device.LocationURL = "http://" + endPoint + "/device.xml";
            }
            listener = new HttpListener();
            listener.Prefixes.Add("http://" + endPoint + "/");
            listener.Start();
            ssdp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            ssdp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            ssdp.Bind(new IPEndPoint(endPoint.Address, 1900));
            HttpListener http = listener;
            Socket udp = ssdp;
            new Thread(() => ServeHttp(http)) { IsBackground = true }.Start();
            new Thread(() => AnswerSearches(udp)) { IsBackground = true }.Start();
        }

        public void StopDevice()
        {
            listener?.Close();
            ssdp?.Close();
            listener = null;
            ssdp = null;
        }

        private XElement Description(XNamespace ns)
        {
            return new XElement(ns + "device",
                new XElement(ns + "deviceType", DeviceURN),
                new XElement(ns + "friendlyName", FriendlyName),
                new XElement(ns + "manufacturer", Manufacturer),
                new XElement(ns + "manufacturerURL", ManufacturerURL),
                new XElement(ns + "modelDescription", ModelDescription),
                new XElement(ns + "modelName", ModelName),
                new XElement(ns + "modelNumber", ModelNumber),
                new XElement(ns + "modelURL", ModelURL),
                new XElement(ns + "UDN", "uuid:" + UniqueDeviceName),
                new XElement(ns + "serviceList", Services.Select(s => s.Description(ns))),
                new XElement(ns + "deviceList", EmbeddedDevices.Select(d => d.Description(ns))));
        }

        private void ServeHttp(HttpListener http)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = http.GetContext();
                }
                catch (Exception)
                {
                    return; // StopDevice closed the listener
                }
                try
                {
                    string path = context.Request.Url.AbsolutePath;
                    UPnPService service = Tree().SelectMany(d => d.Services).FirstOrDefault(s => s.SCPDURL == path || s.ControlURL == path);
                    int status = 200;
                    string body = "";
                    XNamespace ns = "urn:schemas-upnp-org:device-1-0";
                    if (path == "/device.xml")
                    {
                        body = new XElement(ns + "root",
                            new XElement(ns + "specVersion", new XElement(ns + "major", 1), new XElement(ns + "minor", 0)),
                            Description(ns)).ToString();
                    }
                    else if (service != null && path == service.SCPDURL)
                    {
                        body = service.ServiceDescription();
                    }
                    else if (service != null && context.Request.HttpMethod == "POST")
                    {
                        body = service.Control(context.Request.Headers["SOAPACTION"] ?? "", new StreamReader(context.Request.InputStream).ReadToEnd(), out status);
                    }
                    else
                    {
                        // Requests to a service's event URL also fall through to 404 here, so this
                        // stub accepts no GENA subscriptions. The library's device accepts them
                        // for its services.
                        status = 404;
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "text/xml; charset=\"utf-8\"";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
        }

        /// <summary>
        /// Answers each M-SEARCH with one 200 OK for each search target of the tree that it asks for.
        /// </summary>
        private void AnswerSearches(Socket udp)
        {
            while (true)
            {
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                string request = UPnPSmartControlPoint.Receive(udp, ref sender);
                if (request == null)
                {
                    return; // StopDevice closed the socket
                }
                string st = UPnPSmartControlPoint.Header(request, "ST");
                if (!request.StartsWith("M-SEARCH") || st == null)
                {
                    continue;
                }
                List<(string, string)> targets = new List<(string, string)> { ("upnp:rootdevice", "uuid:" + UniqueDeviceName + "::upnp:rootdevice") };
                foreach (UPnPDevice device in Tree())
                {
                    string udn = "uuid:" + device.UniqueDeviceName;
                    targets.Add((udn, udn));
                    targets.Add((device.DeviceURN, udn + "::" + device.DeviceURN));
                    targets.AddRange(device.Services.Select(s => (s.ServiceURN, udn + "::" + s.ServiceURN)));
                }
                foreach ((string target, string usn) in targets.Where(t => st == "ssdp:all" || st == t.Item1))
                {
                    string answer = "HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=" + lifetime + "\r\nEXT:\r\nLOCATION: " + LocationURL
                        + "\r\nSERVER: UPnP/1.0\r\nST: " + target + "\r\nUSN: " + usn + "\r\n\r\n";
                    udp.SendTo(Encoding.ASCII.GetBytes(answer), sender);
                }
            }
        }
    }
}
