// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
namespace VMware.Vim
{
    public class VirtualMachineConfigSpec
    {
        public string Name { get; set; }
        public int? NumCPUs { get; set; }
        public long? MemoryMB { get; set; }
        public string GuestId { get; set; }
        public string Firmware { get; set; }
        public VirtualMachineFileInfo Files { get; set; }
        public VirtualMachineBootOptions BootOptions { get; set; }
        public VirtualDeviceConfigSpec[] DeviceChange { get; set; }
    }
}
