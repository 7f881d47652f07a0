// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
namespace VMware.Vim
{
    public class VirtualMachineConfigInfo
    {
        public bool Template { get; set; }
        public VirtualHardware Hardware { get; set; }
        public VirtualMachineFileInfo Files { get; set; }
    }
}
