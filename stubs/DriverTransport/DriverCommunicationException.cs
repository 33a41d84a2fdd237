// STAND-IN for the error the kernel filter driver's port raises (see DriverCommunication.cs).
using System;

namespace DriverTransport
{
    public class DriverCommunicationException : Exception
    {
        public DriverCommunicationException(string message, int hResult)
            : base(message)
        {
            HResult = hResult;
        }
    }
}
