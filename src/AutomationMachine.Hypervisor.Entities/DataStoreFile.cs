/*
 * Describes one browsed entry: its name, full data store path, and whether it is a store, folder
 * or file.
 */
namespace AutomationMachine.Hypervisor.Entities
{
    public class DataStoreFile
    {
        public string Name { get; set; }
        public string DataStorePath { get; set; }
        public DataStoreFileType FileType { get; set; }
    }
}
