/*
 * Exception that keeps the server a failed connection was aimed at, passing message and cause to
 * Exception.
 */
using System;

namespace AutomationMachine.Hypervisor.Entities
{
    public class HypervisorConnectionException : Exception
    {
        public HypervisorConnectionException(string server, string message, Exception innerException)
            : base(message, innerException)
        {
            Server = server;
        }

        public string Server { get; }
    }
}
