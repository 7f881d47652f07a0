/*
 * Maps a VMware.Vim virtual machine view onto the hypervisor VirtualMachine entity. It copies
 * identity, memory, CPU count and guest IP, and translates the power state through a switch.
 */
using AutomationMachine.Hypervisor.Entities;

namespace AM.Hypervisor.VMware.Vim.Utilities
{
    internal static class VirtualMachineExtensions
    {
        public static VirtualMachine ToAmVirtualMachine(this global::VMware.Vim.VirtualMachine vm)
        {
            // Id takes the managed object reference value from the summary, and Memory is in
            // megabytes as read from MemoryMB.
            return new VirtualMachine
            {
                Id = vm.Summary.Vm.Value,
                Name = vm.Name,
                Memory = vm.Config.Hardware.MemoryMB,
                CpuCount = vm.Config.Hardware.NumCPU,
                IpAddress = vm.Guest.IpAddress,
                PowerState = vm.Runtime.PowerState.ToAmVirtualMachinePowerState()
            };
        }

        public static VirtualMachinePowerState ToAmVirtualMachinePowerState(this global::VMware.Vim.VirtualMachinePowerState vmWarePowerState)
        {
            // Starting at PoweredOff means any power state not listed below also maps to
            // PoweredOff.
            var state = VirtualMachinePowerState.PoweredOff;
            switch (vmWarePowerState)
            {
                case global::VMware.Vim.VirtualMachinePowerState.poweredOff:
                    state = VirtualMachinePowerState.PoweredOff;
                    break;
                case global::VMware.Vim.VirtualMachinePowerState.poweredOn:
                    state = VirtualMachinePowerState.PoweredOn;
                    break;
                case global::VMware.Vim.VirtualMachinePowerState.suspended:
                    state = VirtualMachinePowerState.Suspended;
                    break;
            }

            return state;
        }
    }
}
