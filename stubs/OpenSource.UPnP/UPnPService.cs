// Stand-in for the OpenSource.UPnP library, which no registry here serves: only what the gateway calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace OpenSource.UPnP
{
    /// <summary>
    /// A service: served, its actions are public methods of the handler; found by a control point,
    /// its actions are called over SOAP on its control URL.
    /// </summary>
    public class UPnPService
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

        internal string ServiceID, ServiceURN, SCPDURL, ControlURL, EventURL;
        private object handler;
        private List<string> actions = new List<string>();
        /// <summary>
        /// Setting a variable's Value in this stub notifies no one. The library sends GENA events
        /// to subscribers for variables created with sendEvents true.
        /// </summary>
        private List<UPnPStateVariable> variables = new List<UPnPStateVariable>();

        public UPnPService(double version, string serviceID, string serviceURN, bool isStandardService, object handler)
        {
            ServiceID = serviceID;
            ServiceURN = serviceURN;
            this.handler = handler;
        }

        public void AddMethod(string name)
        {
            actions.Add(name);
        }

        public void AddStateVariable(UPnPStateVariable variable)
        {
            variables.Add(variable);
        }

        public UPnPStateVariable GetStateVariable(string name)
        {
            return variables.First(v => v.Name == name);
        }

        /// <summary>
        /// A found service holds no socket or thread of its own, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Calls an action without in-arguments on a found service and answers its out-arguments
        /// by name. A SOAP fault or a failed connection throws.
        /// </summary>
        public Dictionary<string, string> InvokeSync(string action)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, ControlURL);
            request.Content = new StringContent(Envelope(new XElement(XName.Get(action, ServiceURN), new XAttribute(XNamespace.Xmlns + "u", ServiceURN))), Encoding.UTF8, "text/xml");
            request.Headers.Add("SOAPACTION", "\"" + ServiceURN + "#" + action + "\"");
            HttpResponseMessage response = UPnPSmartControlPoint.Http.Send(request);
            response.EnsureSuccessStatusCode();
            XElement answer = XDocument.Parse(response.Content.ReadAsStringAsync().Result).Descendants().First(e => e.Name.LocalName == action + "Response");
            return answer.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
        }

        internal XElement Description(XNamespace ns)
        {
            return new XElement(ns + "service",
                new XElement(ns + "serviceType", ServiceURN),
                new XElement(ns + "serviceId", ServiceID),
                new XElement(ns + "SCPDURL", SCPDURL),
                new XElement(ns + "controlURL", ControlURL),
                new XElement(ns + "eventSubURL", EventURL));
        }

        private UPnPStateVariable RelatedVariable(string action, string argument)
        {
            return variables.First(v => v.Associations.Contains((action, argument)));
        }

        internal string ServiceDescription()
        {
            XNamespace ns = "urn:schemas-upnp-org:service-1-0";
            // This stub describes any variable type other than string, ushort and uint as boolean.
            // The library maps each supported .NET type to its own UPnP data type.
            return new XElement(ns + "scpd",
                new XElement(ns + "specVersion", new XElement(ns + "major", 1), new XElement(ns + "minor", 0)),
                new XElement(ns + "actionList", actions.Select(a => new XElement(ns + "action",
                    new XElement(ns + "name", a),
                    new XElement(ns + "argumentList", handler.GetType().GetMethod(a).GetParameters().Select(p => new XElement(ns + "argument",
                        new XElement(ns + "name", p.Name),
                        new XElement(ns + "direction", p.IsOut ? "out" : "in"),
                        new XElement(ns + "relatedStateVariable", RelatedVariable(a, p.Name).Name))))))),
                new XElement(ns + "serviceStateTable", variables.Select(v => new XElement(ns + "stateVariable",
                    new XAttribute("sendEvents", v.SendEvents ? "yes" : "no"),
                    new XElement(ns + "name", v.Name),
                    new XElement(ns + "dataType", v.VariableType == typeof(string) ? "string" : v.VariableType == typeof(ushort) ? "ui2" : v.VariableType == typeof(uint) ? "ui4" : "boolean"),
                    v.DefaultValue == null ? null : new XElement(ns + "defaultValue", ToText(v.DefaultValue)),
                    v.AllowedStringValues == null ? null : new XElement(ns + "allowedValueList", v.AllowedStringValues.Select(s => new XElement(ns + "allowedValue", s))),
                    v.Minimum == null ? null : new XElement(ns + "allowedValueRange", new XElement(ns + "minimum", v.Minimum), new XElement(ns + "step", v.Step)))))).ToString();
        }

        /// <summary>
        /// Answers a SOAP control request: calls the action on the handler by reflection and
        /// returns the response envelope, or a fault envelope with status 500.
        /// </summary>
        internal string Control(string soapAction, string body, out int status)
        {
            string action = soapAction.Trim('"').Split('#').Last();
            try
            {
                MethodInfo method = actions.Contains(action) ? handler.GetType().GetMethod(action) : null;
                if (method == null)
                {
                    throw new UPnPActionException(401, "Invalid Action");
                }
                XElement call = XDocument.Parse(body).Descendants().First(e => e.Name.LocalName == action);
                ParameterInfo[] parameters = method.GetParameters();
                object[] arguments = new object[parameters.Length];
                foreach (ParameterInfo p in parameters.Where(p => !p.IsOut))
                {
                    arguments[p.Position] = InArgument(action, p, call.Elements().FirstOrDefault(e => e.Name.LocalName == p.Name)?.Value);
                }
                method.Invoke(handler, arguments);
                status = 200;
                return Envelope(new XElement(XName.Get(action + "Response", ServiceURN), new XAttribute(XNamespace.Xmlns + "u", ServiceURN),
                    parameters.Where(p => p.IsOut).Select(p => new XElement(p.Name, ToText(arguments[p.Position])))));
            }
            catch (Exception e)
            {
                UPnPActionException error = (e.InnerException ?? e) as UPnPActionException ?? new UPnPActionException(501, "Action Failed");
                XNamespace control = "urn:schemas-upnp-org:control-1-0";
                status = 500;
                return Envelope(new XElement(Soap + "Fault",
                    new XElement("faultcode", "s:Client"),
                    new XElement("faultstring", "UPnPError"),
                    new XElement("detail", new XElement(control + "UPnPError",
                        new XElement(control + "errorCode", error.ErrorCode),
                        new XElement(control + "errorDescription", error.ErrorDescription)))));
            }
        }

        private object InArgument(string action, ParameterInfo parameter, string text)
        {
            string[] allowed = RelatedVariable(action, parameter.Name).AllowedStringValues;
            if (text != null && allowed != null && !allowed.Contains(text))
            {
                throw new UPnPActionException(600, "Argument Value Invalid");
            }
            try
            {
                if (parameter.ParameterType == typeof(bool))
                {
                    int i = Array.IndexOf(new string[] { "0", "false", "no", "1", "true", "yes" }, text.ToLowerInvariant());
                    return i < 0 ? throw new FormatException() : i > 2;
                }
                return Convert.ChangeType(text ?? throw new FormatException(), parameter.ParameterType, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                throw new UPnPActionException(402, "Invalid Args");
            }
        }

        private static string ToText(object value)
        {
            return value is bool b ? (b ? "1" : "0") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string Envelope(XElement content)
        {
            return new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap),
                new XAttribute(Soap + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
                new XElement(Soap + "Body", content)).ToString();
        }
    }
}
