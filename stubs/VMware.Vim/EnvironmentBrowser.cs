// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
namespace VMware.Vim
{
    public class EnvironmentBrowser : ViewBase
    {
        public EnvironmentBrowser(VimClient client, ManagedObjectReference moRef)
            : base(client, moRef)
        {
        }

        public VirtualMachineConfigOption QueryConfigOption(string key, ManagedObjectReference host)
        {
            return null;
        }
    }
}
