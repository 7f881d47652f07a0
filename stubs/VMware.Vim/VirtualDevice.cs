// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
namespace VMware.Vim
{
    public class VirtualDevice
    {
        public int Key { get; set; }
        public VirtualDeviceBackingInfo Backing { get; set; }
        public VirtualDeviceConnectInfo Connectable { get; set; }
        public int? ControllerKey { get; set; }
        public int? UnitNumber { get; set; }
    }
}
