/*
 * Answers WANIPConnection actions for one service, called as that service's actions. Connection
 * type, status, NAT flags and the external address are read and written as state variables of the
 * service given through setUPnPService, which must be called before any action because get and set
 * use it. Port mappings live in an in-memory list keyed by remote host, external port and
 * protocol. Add, delete and both lookups find entries through find, and each add or delete copies
 * the list's count into PortMappingNumberOfEntries. Uptime is counted from the moment
 * RequestConnection last ran, and the external address comes from the next-hop gateway service
 * that ConnUPnP supplies.
 */
using System;
using System.Collections.Generic;
using Ixledor.UPnp;
using OpenSource.UPnP;

namespace DriverLib
{
    /// <summary>
    /// The default handler of the WANIPConnection:1 actions. It answers from the service's state
    /// variables and from its own list of port mappings.
    /// </summary>
    public class ConnUPnPService
    {
        /// <summary>
        /// One mapping entry. RemoteHost, ExternalPort and Protocol together identify it, and the
        /// other fields are the values stored under that key.
        /// </summary>
        private class PortMapping
        {
            public String RemoteHost;
            public UInt16 ExternalPort;
            public String Protocol;
            public UInt16 InternalPort;
            public String InternalClient;
            public bool Enabled;
            public String Description;
            public uint LeaseDuration;
        }

        protected static readonly log4net.ILog log = log4net.LogManager
        .GetLogger(typeof(ConnUPnPService));

        private UPnPService service;
        /// <summary>
        /// Kept in insertion order, which is the order GetGenericPortMappingEntry indexes. An add
        /// with an existing key replaces the entry in place and keeps its index.
        /// </summary>
        private List<PortMapping> portMappings = new List<PortMapping>();
        /// <summary>
        /// Set only by RequestConnection. GetStatusInfo measures uptime from it.
        /// </summary>
        private DateTime connectedSince;

        public void setUPnPService(UPnPService service)
        {
            this.service = service;
        }

        /// <summary>
        /// The value is stored as an object, so each caller's cast must match the type the variable
        /// was set with.
        /// </summary>
        private object get(String name)
        {
            return service.GetStateVariable(name).Value;
        }

        private void set(String name, object value)
        {
            service.GetStateVariable(name).Value = value;
        }

        public void SetConnectionType(String NewConnectionType)
        {
            set("ConnectionType", NewConnectionType);
        }

        public void GetConnectionTypeInfo(out String NewConnectionType, out String NewPossibleConnectionTypes)
        {
            NewConnectionType = (String)get("ConnectionType");
            NewPossibleConnectionTypes = (String)get("PossibleConnectionTypes");
        }

        public void RequestConnection()
        {
            set("ConnectionStatus", "Connected");
            // ForceTermination leaves this time untouched, and the next RequestConnection resets
            // it, so uptime restarts with each connection.
            connectedSince = DateTime.Now;
        }

        public void ForceTermination()
        {
            set("ConnectionStatus", "Disconnected");
        }

        public void GetStatusInfo(out String NewConnectionStatus, out String NewLastConnectionError, out uint NewUptime)
        {
            NewConnectionStatus = (String)get("ConnectionStatus");
            NewLastConnectionError = (String)get("LastConnectionError");
            // For example, a connection made 90.7 seconds ago gives 90, because the cast
            // truncates. Any status other than exactly "Connected" gives 0. The result is also
            // written back to Uptime, so the variable follows each read.
            NewUptime = NewConnectionStatus == "Connected" ? (uint)(DateTime.Now - connectedSince).TotalSeconds : 0;
            set("Uptime", NewUptime);
        }

        public void GetNATRSIPStatus(out bool NewRSIPAvailable, out bool NewNATEnabled)
        {
            NewRSIPAvailable = (bool)get("RSIPAvailable");
            NewNATEnabled = (bool)get("NATEnabled");
        }

        private int find(String RemoteHost, UInt16 ExternalPort, String Protocol)
        {
            // Strings are compared with ==, so matching is exact and case-sensitive: "TCP" and
            // "tcp" are different keys. Returns -1 when nothing matches.
            return portMappings.FindIndex(m => m.RemoteHost == RemoteHost && m.ExternalPort == ExternalPort && m.Protocol == Protocol);
        }

        public void AddPortMapping(String NewRemoteHost, UInt16 NewExternalPort, String NewProtocol, UInt16 NewInternalPort, String NewInternalClient, bool NewEnabled, String NewPortMappingDescription, uint NewLeaseDuration)
        {
            PortMapping mapping = new PortMapping { RemoteHost = NewRemoteHost, ExternalPort = NewExternalPort, Protocol = NewProtocol, InternalPort = NewInternalPort,
                InternalClient = NewInternalClient, Enabled = NewEnabled, Description = NewPortMappingDescription, LeaseDuration = NewLeaseDuration };
            // A repeated key overwrites the old entry instead of being rejected, so the count
            // stays the same.
            int i = find(NewRemoteHost, NewExternalPort, NewProtocol);
            if (i > -1)
            {
                portMappings[i] = mapping;
            }
            else
            {
                portMappings.Add(mapping);
            }
            set("PortMappingNumberOfEntries", (UInt16)portMappings.Count);
        }

        public void GetGenericPortMappingEntry(UInt16 NewPortMappingIndex, out String NewRemoteHost, out UInt16 NewExternalPort, out String NewProtocol, out UInt16 NewInternalPort, out String NewInternalClient, out bool NewEnabled, out String NewPortMappingDescription, out uint NewLeaseDuration)
        {
            // The index is zero-based and unsigned. With three entries, indexes 0 to 2 answer and
            // 3 gives error 713.
            if (NewPortMappingIndex >= portMappings.Count)
            {
                throw new UPnPActionException(713, "SpecifiedArrayIndexInvalid");
            }
            PortMapping m = portMappings[NewPortMappingIndex];
            NewRemoteHost = m.RemoteHost;
            NewExternalPort = m.ExternalPort;
            NewProtocol = m.Protocol;
            // Fills the remaining outputs through the key lookup. Add replaces on a repeated key,
            // so keys are unique and this lookup returns the entry just read.
            GetSpecificPortMappingEntry(m.RemoteHost, m.ExternalPort, m.Protocol, out NewInternalPort, out NewInternalClient, out NewEnabled, out NewPortMappingDescription, out NewLeaseDuration);
        }

        public void GetSpecificPortMappingEntry(String NewRemoteHost, UInt16 NewExternalPort, String NewProtocol, out UInt16 NewInternalPort, out String NewInternalClient, out bool NewEnabled, out String NewPortMappingDescription, out uint NewLeaseDuration)
        {
            int i = find(NewRemoteHost, NewExternalPort, NewProtocol);
            if (i < 0)
            {
                // Error 714 answers when no entry has this exact key.
                throw new UPnPActionException(714, "NoSuchEntryInArray");
            }
            PortMapping m = portMappings[i];
            NewInternalPort = m.InternalPort;
            NewInternalClient = m.InternalClient;
            NewEnabled = m.Enabled;
            NewPortMappingDescription = m.Description;
            NewLeaseDuration = m.LeaseDuration;
        }

        public void DeletePortMapping(String NewRemoteHost, UInt16 NewExternalPort, String NewProtocol)
        {
            int i = find(NewRemoteHost, NewExternalPort, NewProtocol);
            if (i < 0)
            {
                throw new UPnPActionException(714, "NoSuchEntryInArray");
            }
            // Removing an entry shifts the later entries down by one, so generic indexes a client
            // already holds now point one entry further on.
            portMappings.RemoveAt(i);
            set("PortMappingNumberOfEntries", (UInt16)portMappings.Count);
        }

        /// <summary>
        /// The address that the outside sees is the upstream gateway's: with a next hop found, it is
        /// asked and stored. When that call fails the next hop is searched again, and the stored
        /// address answers.
        /// </summary>
        public void GetExternalIPAddress(out String NewExternalIPAddress)
        {
            // A null result means no upstream service is known, and the stored address is answered
            // unchanged.
            UPnPService nextHop = ConnUPnP.getNextHopNatService();
            if (nextHop != null)
            {
                // If the reply dictionary lacks NewExternalIPAddress, its indexer throws and lands
                // in the catch, just like a failed call.
                try
                {
                    set("ExternalIPAddress", nextHop.InvokeSync("GetExternalIPAddress")["NewExternalIPAddress"]);
                }
                catch (System.Exception e)
                {
                    log.Debug(e.ToString());
                    System.Console.WriteLine(e.ToString());
                    ConnUPnP.resetNextHopNatService();
                }
            }
            // If no fetch has ever succeeded, this is whatever value ExternalIPAddress was given
            // when it was created.
            NewExternalIPAddress = (String)get("ExternalIPAddress");
        }
    }
}
