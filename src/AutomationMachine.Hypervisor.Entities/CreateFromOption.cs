/*
 * The two starting points a new machine can be created from.
 */
namespace AutomationMachine.Hypervisor.Entities
{
    public enum CreateFromOption
    {
        Template, VirtualDisk
    }
}
