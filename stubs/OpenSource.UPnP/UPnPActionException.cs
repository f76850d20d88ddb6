// Stand-in for the OpenSource.UPnP library, which no registry here serves: only what the gateway calls.
using System;

namespace OpenSource.UPnP
{
    /// <summary>
    /// A UPnP error that an action answers as a SOAP fault with its code and description.
    /// </summary>
    public class UPnPActionException : Exception
    {
        public int ErrorCode { get; }
        public string ErrorDescription { get; }

        public UPnPActionException(int errorCode, string errorDescription) : base(errorCode + " " + errorDescription)
        {
            ErrorCode = errorCode;
            ErrorDescription = errorDescription;
        }
    }
}
