// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
namespace VMware.Vim
{
    public class VirtualDeviceConfigSpec
    {
        public VirtualDeviceConfigSpecOperation? Operation { get; set; }
        public VirtualDevice Device { get; set; }
    }
}
