/*
 * A virtual machine as listed: id, name, CPU count, memory, IP address and power state, with power
 * state mapped to this project's own enum.
 */
namespace AutomationMachine.Hypervisor.Entities
{
    public class VirtualMachine
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Memory { get; set; }
        public int CpuCount { get; set; }
        public string IpAddress { get; set; }
        public VirtualMachinePowerState PowerState { get; set; }
    }
}
