/*
 * Describes a machine to create: name, CpuNum, MemoryMb, guest OS and firmware, host, datastore,
 * network, and the disk name or template to start from. Program sets only the name, sizes,
 * template and placement.
 */
namespace AutomationMachine.Hypervisor.Entities
{
    public class VirtualMachineInfo
    {
        public string Name { get; set; }
        public int MemoryMb { get; set; }
        public int CpuNum { get; set; }
        public string GuestOperatingSystemName { get; set; }
        public GuestOsFirmwareType GuestOperatingSystemFirmware { get; set; }
        public bool IsEfiBootEnabled { get; set; }
        public string Host { get; set; }
        public string DataStoreName { get; set; }
        public string NetworkName { get; set; }
        public string VirtualDiskName { get; set; }
        public VirtualMachineTemplate Template { get; set; }
    }
}
