// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
namespace VMware.Vim
{
    public class Datacenter : ManagedEntity
    {
        public Datacenter(VimClient client, ManagedObjectReference moRef)
            : base(client, moRef)
        {
        }

        public ManagedObjectReference HostFolder { get; set; }
        public ManagedObjectReference VmFolder { get; set; }
    }
}
