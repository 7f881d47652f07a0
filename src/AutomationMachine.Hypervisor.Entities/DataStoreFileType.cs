/*
 * Tells data store roots, folders and plain files apart when browsing.
 */
namespace AutomationMachine.Hypervisor.Entities
{
    public enum DataStoreFileType
    {
        DataStore, Folder, File
    }
}
