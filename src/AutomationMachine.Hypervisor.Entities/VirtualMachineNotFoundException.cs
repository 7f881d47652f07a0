/*
 * Exception naming the virtual machine that could not be found, with a free-form message and no
 * inner exception.
 */
using System;

namespace AutomationMachine.Hypervisor.Entities
{
    public class VirtualMachineNotFoundException : Exception
    {
        public VirtualMachineNotFoundException(string virtualMachineName, string message)
            : base(message)
        {
            VirtualMachineName = virtualMachineName;
        }

        public string VirtualMachineName { get; }
    }
}
