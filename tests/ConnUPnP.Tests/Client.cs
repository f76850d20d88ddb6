using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// ConnUPnP keeps its state in statics and its port is fixed: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixledor.UPnp.Tests
{
    /// <summary>
    /// A UPnP client of the gateway over loopback: its description and its SOAP control.
    /// </summary>
    static class Client
    {
        public const string Service = "urn:schemas-upnp-org:service:WANIPConnection:1";
        static readonly HttpClient http = new HttpClient();

        public static XDocument Get(string url)
        {
            return XDocument.Parse(http.GetStringAsync(url).Result);
        }

        public static XElement Find(XContainer parent, string name)
        {
            return parent.Descendants().First(e => e.Name.LocalName == name);
        }

        /// <summary>
        /// Calls an action with name and value pairs; answers the response element, or the
        /// UPnPError of a fault.
        /// </summary>
        public static XElement Call(string iface, string action, params string[] nameValues)
        {
            string root = "http://" + iface + ":5000";
            XElement call = new XElement(XName.Get(action, Service), Enumerable.Range(0, nameValues.Length / 2)
                .Select(i => new XElement(nameValues[2 * i], nameValues[2 * i + 1])));
            XNamespace s = "http://schemas.xmlsoap.org/soap/envelope/";
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, root + Find(Get(root + "/device.xml"), "controlURL").Value);
            request.Content = new StringContent(new XElement(s + "Envelope", new XElement(s + "Body", call)).ToString(), Encoding.UTF8, "text/xml");
            request.Headers.Add("SOAPACTION", "\"" + Service + "#" + action + "\"");
            HttpResponseMessage response = http.Send(request);
            XElement answer = Find(XDocument.Parse(response.Content.ReadAsStringAsync().Result), "Body").Elements().First();
            Assert.Equal(answer.Name.LocalName == "Fault" ? 500 : 200, (int)response.StatusCode);
            return answer.Name.LocalName == "Fault" ? Find(answer, "UPnPError") : answer;
        }

        public static string Out(this XElement answer, string name)
        {
            return Find(answer, name).Value;
        }

        public static T WaitFor<T>(Func<T> found) where T : class
        {
            for (int i = 0; i < 50 && found() == null; i++)
            {
                Thread.Sleep(200);
            }
            return found();
        }
    }
}
