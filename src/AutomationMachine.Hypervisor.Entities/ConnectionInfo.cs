/*
 * Carries the server, user, password and certificate-error choice for opening a hypervisor
 * connection.
 */
namespace AutomationMachine.Hypervisor.Entities
{
    public class ConnectionInfo
    {
        public string Server { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public bool IgnoreCertificateErrors { get; set; }
    }
}
