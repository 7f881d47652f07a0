/*
 * Groups the six lists a caller needs to create a machine; each starts null, so indexing them, as
 * Program does, relies on the provider having set them.
 */
using System.Collections.Generic;

namespace AutomationMachine.Hypervisor.Entities
{
    public class VirtualMachineDetails
    {
        public List<Host> Hosts { get; set; }
        public List<DataStore> DataStores { get; set; }
        public List<NetworkInfo> Networks { get; set; }
        public List<CreateFromOption> CreateFromOptions { get; set; }
        public List<GuestOperatingSystem> GuestOperatingSystems { get; set; }
        public List<VirtualMachineTemplate> Templates { get; set; }
    }
}
