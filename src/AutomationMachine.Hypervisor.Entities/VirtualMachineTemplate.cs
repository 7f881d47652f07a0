/*
 * Names a template that new virtual machines can be created from.
 */
namespace AutomationMachine.Hypervisor.Entities
{
    public class VirtualMachineTemplate
    {
        public string Name { get; set; }
    }
}
