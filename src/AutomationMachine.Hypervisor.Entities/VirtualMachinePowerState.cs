/*
 * Power states, with Unknown first, so a default value reads as Unknown.
 */
namespace AutomationMachine.Hypervisor.Entities
{
    public enum VirtualMachinePowerState
    {
        Unknown, PoweredOn, PoweredOff, Suspended
    }
}
