/*
 * Holds only the name of a guest operating system choice.
 */
namespace AutomationMachine.Hypervisor.Entities
{
    public class GuestOperatingSystem
    {
        public string Name { get; set; }
    }
}
