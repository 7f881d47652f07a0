/*
 * Creates a VmWareVimClient and connects it with the server URI, user, password and certificate
 * setting from a ConnectionInfo, then returns the connected client.
 */
using AutomationMachine.Hypervisor.Entities;

namespace AM.Hypervisor.VMware.Vim.Utilities
{
    public static class ConnectionInfoExtensions
    {
        public static VmWareVimClient NewVimClient(this ConnectionInfo connectionInfo)
        {
            var client = new VmWareVimClient();
            client.Connect(new System.Uri(connectionInfo.Server), connectionInfo.User, connectionInfo.Password, connectionInfo.IgnoreCertificateErrors);
            return client;
        }
    }
}
