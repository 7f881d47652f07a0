/*
 * Plain data holder pairing a host's identifier with its display name.
 */
namespace AutomationMachine.Hypervisor.Entities
{
    public class Host
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
