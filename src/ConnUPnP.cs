/*
 * Advertises a UPnP Internet Gateway Device and, optionally, finds the WANIPConnection service of
 * an upstream UPnP gateway. Start first calls Stop. On its first run it builds a three-level
 * device tree (gateway, WAN device, WAN connection device) holding one WANIPConnection:1 service
 * whose actions are served by the ConnUPnPService callback, and it binds the gateway to the given
 * address on port 5000. When a next-hop address is given, it is kept and a unicast search is sent
 * to it; deviceHandler later stores the matching gateway's service, which getNextHopNatService
 * hands out and resetNextHopNatService discards and searches for again. All state is static, so
 * there is one gateway and one next-hop link per process.
 */
using DriverLib;
using System;
using System.Net;
using OpenSource.UPnP;

namespace Ixledor.UPnp
{
    public class ConnUPnP
    {
        /// <summary>
        /// Given as the first argument to CreateRootDevice for each of the three devices in the
        /// tree, so all three share the same value.
        /// </summary>
        private static int CacheTime = 900;

        /// <summary>
        /// Root of the advertised tree. It stays non-null across Stop so Start can bind it again,
        /// and is set to null only when Start fails, which forces a full rebuild with new device
        /// names.
        /// </summary>
        private static UPnPDevice igdDevice;
        /// <summary>
        /// Created as a root device but then embedded under igdDevice by Start.
        /// </summary>
        private static UPnPDevice wanDevice;
        /// <summary>
        /// Embedded under wanDevice, and the only device that carries a service,
        /// wanConnectionService.
        /// </summary>
        private static UPnPDevice wanConnectionDevice;

        /// <summary>
        /// Built once in Start, so its actions are carried out by the callback passed to the Start
        /// call that built the tree; later Start calls with another callback do not change it.
        /// </summary>
        private static UPnPService wanConnectionService;

        /// <summary>
        /// Set by deviceHandler when a matching upstream gateway is reported, and cleared by Stop
        /// and resetNextHopNatService; null means no usable upstream service is known yet.
        /// </summary>
        private static UPnPService nextHopNatService = null;
        /// <summary>
        /// The upstream device that owns nextHopNatService, kept so it can be handed back to the
        /// control point through ForceDisposeDevice when it is replaced or reset.
        /// </summary>
        private static UPnPDevice nextHopNatDevice = null;

        /// <summary>
        /// Address of the upstream gateway as text. It is set only when Start gets a non-null third
        /// argument and is not cleared by Stop, so a search after a restart still targets it.
        /// </summary>
        private static String nextHopIpAddress;

        /// <summary>
        /// Created lazily by startSearchForNextHopUpnp and set back to null by Stop.
        /// </summary>
        private static UPnPSmartControlPoint scp = null;
        /// <summary>
        /// Written each time a search starts and reset to MinValue by Stop.
        /// </summary>
        private static DateTime timeLastNextHopSearch = DateTime.MinValue;

        protected static readonly log4net.ILog log = log4net.LogManager
        .GetLogger(typeof(ConnUPnP));

        /// <summary>
        /// The first argument is the local address to bind (loopback if absent), and the second is
        /// the optional upstream gateway address. A failed Start ends the process with exit code 1;
        /// otherwise it runs until Enter is read and then stops the gateway.
        /// </summary>
        static void Main(string[] args)
        {
            string iface = args.Length > 0 ? args[0] : "127.0.0.1";
            if (!Start(iface, new ConnUPnPService(), args.Length > 1 ? args[1] : null))
            {
                Environment.Exit(1);
            }
            System.Console.WriteLine("Gateway description at " + igdDevice.LocationURL + ", Enter stops it");
            System.Console.ReadLine();
            Stop();
        }

        /// <summary>
        /// Stops the advertised gateway and the control point. igdDevice is stopped but kept, so a
        /// later Start reuses the built device tree and only binds it again. The control point and
        /// the next hop it found are dropped, so the next search creates a fresh one.
        /// </summary>
        public static void Stop()
        {
            // igdDevice is null before the first Start and after a failed one, so Stop can run in
            // either state.
            if (igdDevice != null)
            {
                igdDevice.StopDevice();
                
            }
            timeLastNextHopSearch = DateTime.MinValue;
            if (scp != null)
            {
                scp.Stop();
            }
            // Set to null after Stop so startSearchForNextHopUpnp builds a new control point and
            // does not reuse a stopped one. The service it found goes with it and is searched again.
            scp = null;
            nextHopNatService = null;
            nextHopNatDevice = null;
            GC.Collect();
        }

        /// <summary>
        /// Binds to loopback, so the gateway is only reachable from this machine; the bool result
        /// of Start is dropped here.
        /// </summary>
        public static void Start()
        {
            Start("127.0.0.1");
        }

        public static bool Start(string iface)
        {
            return Start(iface, new ConnUPnPService());
        }
        public static bool Start(ConnUPnPService callback)
        {
            return Start("127.0.0.1", callback);
        }

        public static bool Start(string iface, ConnUPnPService callback)
        {
            return Start(iface, callback, null);
        }

        /// <summary>
        /// Returns false if anything throws while building, binding or starting the upstream
        /// search; the exception is logged and printed rather than rethrown.
        /// </summary>
        public static bool Start(string iface, ConnUPnPService callback, string nexthopUpnpServerAddress)
        {


            try
            {
                // Calling Stop first unbinds a gateway that is already running and drops the old
                // control point, so Start can be called repeatedly, for example to move the
                // gateway to another address.
                Stop();

                // The tree is built only once per process. A restart reuses it, including the
                // service and its callback, and only StartDevice below runs again.
                if (igdDevice == null)
                {
                    igdDevice = UPnPDevice.CreateRootDevice(CacheTime, 1.0, "web\\");
                    igdDevice.Icon = null;
                    igdDevice.HasPresentation = false;
                    igdDevice.PresentationURL = "/";
                    igdDevice.FriendlyName = "Ixledor Internet Gateway Device";
                    igdDevice.Manufacturer = "Ixledor";
                    igdDevice.ManufacturerURL = "http://www.gateway-vendor.example";
                    igdDevice.ModelName = "Ixledor Internet Gateway Device";
                    igdDevice.ModelDescription = "Ixledor Internet Gateway Device";
                    igdDevice.ModelURL = new Uri("http://www.gateway-vendor.example");
                    igdDevice.ModelNumber = "NMDCNN-2.1";
                    igdDevice.StandardDeviceType = "InternetGatewayDevice";
                    // A fresh GUID per build, so the three devices keep their names across
                    // restarts but get new ones after a failed Start forces a rebuild.
                    igdDevice.UniqueDeviceName = "" + Guid.NewGuid();
                    
                    wanDevice = UPnPDevice.CreateRootDevice(CacheTime, 1.0, "web\\");
                    wanDevice.Icon = null;
                    wanDevice.HasPresentation = false;
                    wanDevice.PresentationURL = "/";
                    wanDevice.FriendlyName = "Ixledor WAN Device";
                    wanDevice.Manufacturer = "Ixledor";
                    wanDevice.ManufacturerURL = "http://www.gateway-vendor.example";
                    wanDevice.ModelName = "Ixledor WAN Device";
                    wanDevice.ModelDescription = "Ixledor WAN Device";
                    wanDevice.ModelURL = new Uri("http://www.gateway-vendor.example");
                    wanDevice.ModelNumber = "NMDCNN-2.1";
                    wanDevice.StandardDeviceType = "WANDevice";
                    wanDevice.UniqueDeviceName = "" + Guid.NewGuid();
                    
                    wanConnectionDevice = UPnPDevice.CreateRootDevice(CacheTime, 1.0, "web\\");
                    wanConnectionDevice.Icon = null;
                    wanConnectionDevice.HasPresentation = false;
                    wanConnectionDevice.PresentationURL = "/";
                    wanConnectionDevice.FriendlyName = "Ixledor WAN Connection Device";
                    wanConnectionDevice.Manufacturer = "Ixledor";
                    wanConnectionDevice.ManufacturerURL = "http://www.gateway-vendor.example";
                    wanConnectionDevice.ModelName = "Ixledor WAN Connection Device";
                    wanConnectionDevice.ModelDescription = "Ixledor Connection WAN Device";
                    wanConnectionDevice.ModelURL = new Uri("http://www.gateway-vendor.example");
                    wanConnectionDevice.ModelNumber = "NMDCNN-2.1";
                    wanConnectionDevice.StandardDeviceType = "WANConnectionDevice";
                    wanConnectionDevice.UniqueDeviceName = "" + Guid.NewGuid();

                    // The last argument is the object the service's actions are bound to; callback
                    // is then handed the service back through setUPnPService.
                    wanConnectionService = new UPnPService(1, "urn:upnp-org:serviceId:WANIPConn1", "urn:schemas-upnp-org:service:WANIPConnection:1", true, callback);
                    callback.setUPnPService(wanConnectionService);

                    // Each action name here must match a method on callback, the object given to
                    // the service constructor, because the library looks the action up by name on
                    // it.
                    wanConnectionService.AddMethod("SetConnectionType");
                    wanConnectionService.AddMethod("GetConnectionTypeInfo");
                    wanConnectionService.AddMethod("RequestConnection");
                    wanConnectionService.AddMethod("ForceTermination");
                    wanConnectionService.AddMethod("GetStatusInfo");
                    wanConnectionService.AddMethod("GetNATRSIPStatus");
                    wanConnectionService.AddMethod("GetGenericPortMappingEntry");
                    wanConnectionService.AddMethod("GetSpecificPortMappingEntry"); 
                    wanConnectionService.AddMethod("AddPortMapping");             
                    wanConnectionService.AddMethod("DeletePortMapping");
                    wanConnectionService.AddMethod("GetExternalIPAddress");

                    // The third constructor argument is the eventing flag: ConnectionType is not
                    // evented, while PossibleConnectionTypes, ConnectionStatus,
                    // LastConnectionError, ExternalIPAddress and PortMappingNumberOfEntries are.
                    UPnPStateVariable ConnectionType = new UPnPStateVariable("ConnectionType", typeof(String), false);
                    ConnectionType.DefaultValue = "Unconfigured";
                    ConnectionType.Value = "Unconfigured";

                    UPnPStateVariable PossibleConnectionTypes = new UPnPStateVariable("PossibleConnectionTypes", typeof(String), true);
                    PossibleConnectionTypes.Value = "Unconfigured,IP_Routed,IP_Bridged";
                    // AllowedStringValues restricts the variable to this list, while Value holds
                    // the same three names joined by commas.
                    PossibleConnectionTypes.AllowedStringValues = new string[] { "Unconfigured", "IP_Routed", "IP_Bridged" };

                    UPnPStateVariable ConnectionStatus = new UPnPStateVariable("ConnectionStatus", typeof(String), true);
                    ConnectionStatus.DefaultValue = "Unconfigured";
                    ConnectionStatus.Value = "Unconfigured";
                    ConnectionStatus.AllowedStringValues = new string[] { "Unconfigured", 
																	"Connecting", 
																	"Authenticating", 
																	"PendingDisconnect", 
																	"Disconnecting", 
																	"Disconnected",
																	"Connected" };

                    // Starts at zero and counts in steps of one, with no maximum set.
                    UPnPStateVariable Uptime = new UPnPStateVariable("Uptime", typeof(uint), false);
                    Uptime.DefaultValue = (uint)(0);
                    Uptime.Value = (uint)(0);
                    Uptime.Minimum = (uint)(0);
                    Uptime.Step = (uint)(1);

                    UPnPStateVariable RSIPAvailable = new UPnPStateVariable("RSIPAvailable", typeof(bool), false);
                    RSIPAvailable.DefaultValue = false;
                    RSIPAvailable.Value = false;

                    UPnPStateVariable NATEnabled = new UPnPStateVariable("NATEnabled", typeof(bool), false);
                    NATEnabled.DefaultValue = true;
                    NATEnabled.Value = true;

                    UPnPStateVariable LastConnectionError = new UPnPStateVariable("LastConnectionError", typeof(String), true);
                    LastConnectionError.DefaultValue = "ERROR_NONE";
                    LastConnectionError.Value = "ERROR_NONE";
                    LastConnectionError.AllowedStringValues = new string[] { "ERROR_NONE",
																		"ERROR_ISP_TIME_OUT",
																		"ERROR_COMMAND_ABORTED",
																		"ERROR_NOT_ENABLED_FOR_INTERNET",
																		"ERROR_BAD_PHONE_NUMBER",
																		"ERROR_USER_DISCONNECT",
																		"ERROR_ISP_DISCONNECT",
																		"ERROR_IDLE_DISCONNECT",
																		"ERROR_FORCED_DISCONNECT",
																		"ERROR_SERVER_OUT_OF_RESOURCES",
																		"ERROR_RESTRICTED_LOGON_HOURS",
																		"ERROR_ACCOUNT_DISABLED",
																		"ERROR_ACCOUNT_EXPIRED",
																		"ERROR_PASSWORD_EXPIRED",
																		"ERROR_AUTHENTICATION_FAILURE",
																		"ERROR_NO_DIALTONE",
																		"ERROR_NO_CARRIER",
																		"ERROR_NO_ANSWER",
																		"ERROR_LINE_BUSY",
																		"ERROR_UNSUPPORTED_BITSPERSECOND",
																		"ERROR_TOO_MANY_LINE_ERRORS",
																		"ERROR_IP_CONFIGURATION",
																		"ERROR_UNKNOWN" };

                    // Starts empty; nothing in this method sets a real address.
                    UPnPStateVariable ExternalIPAddress = new UPnPStateVariable("ExternalIPAddress", typeof(String), true);
                    ExternalIPAddress.Value = "";

                    UPnPStateVariable RemoteHost = new UPnPStateVariable("RemoteHost", typeof(String), false);
                    RemoteHost.Value = "";

                    UPnPStateVariable ExternalPort = new UPnPStateVariable("ExternalPort", typeof(UInt16), false);
                    ExternalPort.Value = (UInt16)0;

                    UPnPStateVariable InternalPort = new UPnPStateVariable("InternalPort", typeof(UInt16), false);
                    InternalPort.Value = (UInt16)0;

                    // Has no initial Value, only the two allowed protocols.
                    UPnPStateVariable PortMappingProtocol = new UPnPStateVariable("PortMappingProtocol", typeof(String), false);
                    PortMappingProtocol.AllowedStringValues = new string[] { "TCP", "UDP" };

                    UPnPStateVariable InternalClient = new UPnPStateVariable("InternalClient", typeof(String), false);
                    InternalClient.Value = "";

                    UPnPStateVariable PortMappingDescription = new UPnPStateVariable("PortMappingDescription", typeof(String), false);
                    PortMappingDescription.Value = "";

                    UPnPStateVariable PortMappingEnabled = new UPnPStateVariable("PortMappingEnabled", typeof(bool), false);
                    PortMappingEnabled.Value = true;

                    UPnPStateVariable PortMappingLeaseDuration = new UPnPStateVariable("PortMappingLeaseDuration", typeof(uint), false);
                    PortMappingLeaseDuration.Value = (uint)0;

                    // UInt16 like the port variables, so the count it can report is limited to 0
                    // to 65535.
                    UPnPStateVariable PortMappingNumberOfEntries = new UPnPStateVariable("PortMappingNumberOfEntries", typeof(UInt16), true);
                    PortMappingNumberOfEntries.Value = (UInt16)0;



                    // SetConnectionType
                    ConnectionType.AddAssociation("SetConnectionType", "NewConnectionType");

                    // GetConnectionTypeInfo
                    ConnectionType.AddAssociation("GetConnectionTypeInfo", "NewConnectionType");
                    PossibleConnectionTypes.AddAssociation("GetConnectionTypeInfo", "NewPossibleConnectionTypes");

                    // GetStatusInfo
                    ConnectionStatus.AddAssociation("GetStatusInfo", "NewConnectionStatus");
                    LastConnectionError.AddAssociation("GetStatusInfo", "NewLastConnectionError");
                    Uptime.AddAssociation("GetStatusInfo", "NewUptime");

                    // GetNATRSIPStatus
                    RSIPAvailable.AddAssociation("GetNATRSIPStatus", "NewRSIPAvailable");
                    NATEnabled.AddAssociation("GetNATRSIPStatus", "NewNATEnabled");

                    // GetGenericPortMappingEntry
                    PortMappingNumberOfEntries.AddAssociation("GetGenericPortMappingEntry", "NewPortMappingIndex");
                    RemoteHost.AddAssociation("GetGenericPortMappingEntry", "NewRemoteHost");
                    ExternalPort.AddAssociation("GetGenericPortMappingEntry", "NewExternalPort");
                    PortMappingProtocol.AddAssociation("GetGenericPortMappingEntry", "NewProtocol");
                    InternalPort.AddAssociation("GetGenericPortMappingEntry", "NewInternalPort");
                    InternalClient.AddAssociation("GetGenericPortMappingEntry", "NewInternalClient");
                    PortMappingEnabled.AddAssociation("GetGenericPortMappingEntry", "NewEnabled");
                    PortMappingDescription.AddAssociation("GetGenericPortMappingEntry", "NewPortMappingDescription");
                    PortMappingLeaseDuration.AddAssociation("GetGenericPortMappingEntry", "NewLeaseDuration");

                    // GetSpecificPortMappingEntry
                    RemoteHost.AddAssociation("GetSpecificPortMappingEntry", "NewRemoteHost");
                    ExternalPort.AddAssociation("GetSpecificPortMappingEntry", "NewExternalPort");
                    PortMappingProtocol.AddAssociation("GetSpecificPortMappingEntry", "NewProtocol");
                    InternalPort.AddAssociation("GetSpecificPortMappingEntry", "NewInternalPort");
                    InternalClient.AddAssociation("GetSpecificPortMappingEntry", "NewInternalClient");
                    PortMappingEnabled.AddAssociation("GetSpecificPortMappingEntry", "NewEnabled");
                    PortMappingDescription.AddAssociation("GetSpecificPortMappingEntry", "NewPortMappingDescription");
                    PortMappingLeaseDuration.AddAssociation("GetSpecificPortMappingEntry", "NewLeaseDuration");

                    // AddPortMapping
                    RemoteHost.AddAssociation("AddPortMapping", "NewRemoteHost");
                    ExternalPort.AddAssociation("AddPortMapping", "NewExternalPort");
                    PortMappingProtocol.AddAssociation("AddPortMapping", "NewProtocol");
                    InternalPort.AddAssociation("AddPortMapping", "NewInternalPort");
                    InternalClient.AddAssociation("AddPortMapping", "NewInternalClient");
                    PortMappingEnabled.AddAssociation("AddPortMapping", "NewEnabled");
                    PortMappingDescription.AddAssociation("AddPortMapping", "NewPortMappingDescription");
                    PortMappingLeaseDuration.AddAssociation("AddPortMapping", "NewLeaseDuration");

                    // DeletePortMapping
                    RemoteHost.AddAssociation("DeletePortMapping", "NewRemoteHost");
                    // DeletePortMapping identifies a mapping only by remote host, external port
                    // and protocol, so only those three variables are associated with it.
                    ExternalPort.AddAssociation("DeletePortMapping", "NewExternalPort");
                    PortMappingProtocol.AddAssociation("DeletePortMapping", "NewProtocol");

                    // GetExternalIPAddress
                    ExternalIPAddress.AddAssociation("GetExternalIPAddress", "NewExternalIPAddress");

                    // AddStateVariable
                    wanConnectionService.AddStateVariable(ConnectionType);
                    // All seventeen variables created above are added, in the order they were
                    // declared.
                    wanConnectionService.AddStateVariable(PossibleConnectionTypes);
                    wanConnectionService.AddStateVariable(ConnectionStatus);
                    wanConnectionService.AddStateVariable(Uptime);
                    wanConnectionService.AddStateVariable(RSIPAvailable);
                    wanConnectionService.AddStateVariable(NATEnabled);
                    wanConnectionService.AddStateVariable(LastConnectionError);
                    wanConnectionService.AddStateVariable(ExternalIPAddress);
                    wanConnectionService.AddStateVariable(RemoteHost);
                    wanConnectionService.AddStateVariable(ExternalPort);
                    wanConnectionService.AddStateVariable(InternalPort);
                    wanConnectionService.AddStateVariable(PortMappingProtocol);
                    wanConnectionService.AddStateVariable(InternalClient);
                    wanConnectionService.AddStateVariable(PortMappingDescription);
                    wanConnectionService.AddStateVariable(PortMappingEnabled);
                    wanConnectionService.AddStateVariable(PortMappingLeaseDuration);
                    wanConnectionService.AddStateVariable(PortMappingNumberOfEntries);

                    // Nesting runs bottom-up: the service goes into the connection device, that
                    // device into the WAN device, and the WAN device into the gateway.
                    wanConnectionDevice.AddService(wanConnectionService);
                    wanDevice.AddDevice(wanConnectionDevice);
                    igdDevice.AddDevice(wanDevice);

                    // Runs once, after the whole tree is assembled and before the first
                    // StartDevice.
                    igdDevice.setupsession();
                }
                // Port 5000 is fixed, and iface must be a literal IP address. IPAddress.Parse
                // throws FormatException for a host name such as localhost, and the catch below
                // turns that into a false result.
                igdDevice.StartDevice(new IPEndPoint(System.Net.IPAddress.Parse(iface), 5000));
                // The upstream search starts only when an address is given; passing null keeps any
                // address stored by an earlier Start.
                if (nexthopUpnpServerAddress != null)
                {
                    nextHopIpAddress = nexthopUpnpServerAddress;
                    startSearchForNextHopUpnp();
                }
            }
            catch (System.Exception e)
            {
                // Logged at Debug level and printed to the console; the exception is not rethrown.
                log.Debug(e.ToString());
                System.Console.WriteLine(e.ToString());
                // The gateway is stopped and dropped, so the next Start rebuilds the tree from
                // scratch. For example, a malformed next-hop address makes Parse in
                // startSearchForNextHopUpnp throw after binding succeeded, and this path unbinds
                // the gateway again.
                if (igdDevice != null)
                {
                    igdDevice.StopDevice();
                }
                igdDevice = null;
                return false;
            }
            return true;
        }
            


        /// <summary>
        /// Sends a unicast discovery request to nextHopIpAddress; results arrive through
        /// deviceHandler, not as a return value. It reuses the control point while one exists, does
        /// nothing when no address was ever given, and lets a malformed address throw to the
        /// caller.
        /// </summary>
        private static void startSearchForNextHopUpnp()
        {
            if (nextHopIpAddress == null) { return; }
            System.Console.WriteLine("startSearchForNextHopUpnp:start");
            if (scp == null)
            {
                scp = new UPnPSmartControlPoint(new UPnPSmartControlPoint.DeviceHandler(deviceHandler));
            }
            scp.UnicastSearch(System.Net.IPAddress.Parse(nextHopIpAddress));
            System.Console.WriteLine("startSearchForNextHopUpnp:end");
            timeLastNextHopSearch = DateTime.Now;
        }



        /// <summary>
        /// Called by the control point for each device it reports. A device is kept only if its
        /// type contains InternetGatewayDevice, its location URL contains //address: for the stored
        /// next-hop address, and a WANIPConnection:1 service exists somewhere in its tree. Every
        /// other device is handed back with ForceDisposeDevice. Exceptions are logged and
        /// swallowed, so none propagate out of this handler.
        /// </summary>
        private static void deviceHandler(UPnPSmartControlPoint sender, UPnPDevice device)
        {
            try
            {
                bool ok = false;
                if (device.DeviceURN.IndexOf("InternetGatewayDevice") > -1)
                {
                    log.Debug("looking at igd on " + device.LocationURL+", comparing with //" + nextHopIpAddress+":");
                    System.Console.WriteLine("looking at igd on " + device.LocationURL+", comparing with //" + nextHopIpAddress+":");
                    if (device.LocationURL.IndexOf("//" + nextHopIpAddress + ":") > -1)
                    {
                        log.Debug("calling findServiceUnderDevice");
                        System.Console.WriteLine("calling findServiceUnderDevice");
                        UPnPService service = findServiceUnderDevice(device, "urn:schemas-upnp-org:service:WANIPConnection:1");
                        if (service != null)
                        {
                            log.Debug("have nat service on " + device.LocationURL);
                            System.Console.WriteLine("have nat service on " + device.LocationURL);
                            // A newer match replaces the old one, and the old device is disposed
                            // first so the control point does not hold both.
                            if (nextHopNatDevice != null)
                            {
                                log.Debug("calling ForceDisposeDevice on old device");
                                System.Console.WriteLine("calling ForceDisposeDevice on old device");
                                sender.ForceDisposeDevice(nextHopNatDevice);
                            }
                            nextHopNatService = service;
                            nextHopNatDevice = device;
                            ok = true;
                        }
                    }
                }
                if (!ok)
                {
                    log.Debug("calling ForceDisposeDevice on unused device");
                    System.Console.WriteLine("calling ForceDisposeDevice on unused device");
                    sender.ForceDisposeDevice(device);
                }
            }
            catch (System.Exception e)
            {
                log.Error("Exception in deviceHandler");
                log.Error(e.ToString());
                System.Console.WriteLine(e.ToString());
            }


        }

        /// <summary>
        /// Depth-first search: the device's own services are checked before any embedded device,
        /// and the loop over services returns its first element, so the first match at the
        /// shallowest level reached wins. Returns null when no device in the tree offers
        /// serviceUrn.
        /// </summary>
        private static UPnPService findServiceUnderDevice(UPnPDevice device, string serviceUrn)
        {
            UPnPService[] services = device.GetServices(serviceUrn);
            foreach (UPnPService service in services)
            {
                return service;
            }
            foreach (UPnPDevice childDevice in device.EmbeddedDevices)
            {
                UPnPService s = findServiceUnderDevice(childDevice, serviceUrn);
                if (s != null)
                {
                    return s;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the cached upstream service, or starts a search when there is none. Because
        /// results come back through deviceHandler, this call can return null, and a later call
        /// returns the service once a matching gateway has been reported.
        /// </summary>
        public static UPnPService getNextHopNatService()
        {
            if (nextHopNatService == null)
            {
                System.Console.WriteLine("getNextHopNatService: no nat service, searching");
                startSearchForNextHopUpnp();
            }
            return nextHopNatService;
        }

        /// <summary>
        /// Drops the current upstream service, disposing both it and its device, and searches again
        /// at once. Until deviceHandler reports a new match, getNextHopNatService sees null and
        /// starts further searches.
        /// </summary>
        public static void resetNextHopNatService()
        {
            if (nextHopNatService != null)
            {
                System.Console.WriteLine("resetNextHopNatService: clearing old service");
                nextHopNatService.Dispose();
                // scp is non-null whenever a service is cached: only deviceHandler, called by scp,
                // sets nextHopNatService, and Stop clears both together.
                scp.ForceDisposeDevice(nextHopNatDevice);
            }
            nextHopNatService = null;
            startSearchForNextHopUpnp();
        }

    }

}
