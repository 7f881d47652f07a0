/*
 * Plain data holder pairing a data store's identifier with its display name.
 */
namespace AutomationMachine.Hypervisor.Entities
{
    public class DataStore
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
