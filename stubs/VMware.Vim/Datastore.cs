// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
namespace VMware.Vim
{
    public class Datastore : ManagedEntity
    {
        public Datastore(VimClient client, ManagedObjectReference moRef)
            : base(client, moRef)
        {
        }

        public ManagedObjectReference Browser { get; set; }
    }
}
