// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
namespace VMware.Vim
{
    public class Folder : ManagedEntity
    {
        public Folder(VimClient client, ManagedObjectReference moRef)
            : base(client, moRef)
        {
        }

        public ManagedObjectReference CreateVM_Task(VirtualMachineConfigSpec config, ManagedObjectReference pool, ManagedObjectReference host)
        {
            return Server.RunTask(() => Server.CreateVirtualMachine(config, host, MoRef));
        }
    }
}
