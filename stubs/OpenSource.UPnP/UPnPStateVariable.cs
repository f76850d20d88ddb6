// Stand-in for the OpenSource.UPnP library, which no registry here serves: only what the gateway calls.
using System;
using System.Collections.Generic;

namespace OpenSource.UPnP
{
    /// <summary>
    /// A state variable of a service: its type, values and the action arguments related to it.
    /// </summary>
    public class UPnPStateVariable
    {
        internal string Name { get; }
        internal Type VariableType { get; }
        internal bool SendEvents { get; }
        // (action, argument) pairs whose relatedStateVariable is this one.
        internal List<(string, string)> Associations = new List<(string, string)>();

        public object Value { get; set; }
        public object DefaultValue { get; set; }
        public object Minimum { get; set; }
        public object Step { get; set; }
        public string[] AllowedStringValues { get; set; }

        public UPnPStateVariable(string name, Type type, bool sendEvents)
        {
            Name = name;
            VariableType = type;
            SendEvents = sendEvents;
        }

        public void AddAssociation(string actionName, string argumentName)
        {
            Associations.Add((actionName, argumentName));
        }
    }
}
