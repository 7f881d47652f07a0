/*
 * Four kinds of datastore entry to filter on: all, folders, files, VM disks.
 */
namespace AutomationMachine.Hypervisor.Entities
{
    public enum DataStoreFileTypeFilter
    {
        All, Folder, File, VmDisk
    }
}
