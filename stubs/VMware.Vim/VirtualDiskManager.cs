// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
namespace VMware.Vim
{
    public class VirtualDiskManager : ViewBase
    {
        public VirtualDiskManager(VimClient client, ManagedObjectReference moRef)
            : base(client, moRef)
        {
        }

        public ManagedObjectReference MoveVirtualDisk_Task(string sourceName, ManagedObjectReference sourceDatacenter, string destName,
            ManagedObjectReference destDatacenter, bool? force, object profile)
        {
            return Server.RunTask(() => Server.CopyVirtualDisk(sourceName, destName, force == true, true));
        }

        /// <summary>
        /// destSpec and the datacenter arguments are ignored, so none of the disk conversion
        /// destSpec asks for in the SDK happens.
        /// </summary>
        public ManagedObjectReference CopyVirtualDisk_Task(string sourceName, ManagedObjectReference sourceDatacenter, string destName,
            ManagedObjectReference destDatacenter, object destSpec, bool? force)
        {
            return Server.RunTask(() => Server.CopyVirtualDisk(sourceName, destName, force == true, false));
        }

        public ManagedObjectReference DeleteVirtualDisk_Task(string name, ManagedObjectReference datacenter)
        {
            return Server.RunTask(() => Server.DeleteVirtualDisk(name));
        }
    }
}
