// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
namespace VMware.Vim
{
    public class VirtualMachineRelocateSpec
    {
        public ManagedObjectReference Datastore { get; set; }
        public ManagedObjectReference Host { get; set; }
        public ManagedObjectReference Pool { get; set; }
    }
}
