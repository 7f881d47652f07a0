/*
 * Plain data holder pairing a cluster's identifier with its display name.
 */
namespace AutomationMachine.Hypervisor.Entities
{
    public class Cluster
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
