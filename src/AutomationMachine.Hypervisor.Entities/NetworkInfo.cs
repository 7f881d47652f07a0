/*
 * Holds only the name of a network a machine can attach to.
 */
namespace AutomationMachine.Hypervisor.Entities
{
    public class NetworkInfo
    {
        public string Name { get; set; }
    }
}
