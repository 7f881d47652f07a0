/*
 * Plain data holder pairing a data center's identifier with its display name.
 */
namespace AutomationMachine.Hypervisor.Entities
{
    public class DataCenter
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
