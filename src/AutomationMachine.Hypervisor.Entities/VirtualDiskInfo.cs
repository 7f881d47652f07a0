/*
 * Locates a virtual disk by data store, folder and file name, with the whole path kept as one
 * string too.
 */
namespace AutomationMachine.Hypervisor.Entities
{
    public class VirtualDiskInfo
    {
        public string DataStore { get; set; }
        public string FileName { get; set; }
        public string FolderPath { get; set; }
        public string FullName { get; set; }
    }
}
