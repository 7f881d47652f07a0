// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
namespace VMware.Vim
{
    public class VirtualDiskFlatVer2BackingInfo : VirtualDeviceBackingInfo
    {
        public string FileName { get; set; }
        public string DiskMode { get; set; }
    }
}
