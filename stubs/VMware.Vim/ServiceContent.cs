// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
namespace VMware.Vim
{
    public class ServiceContent
    {
        public AboutInfo About { get; set; }
        public ManagedObjectReference RootFolder { get; set; }
        public ManagedObjectReference PropertyCollector { get; set; }
        public ManagedObjectReference VirtualDiskManager { get; set; }
    }
}
