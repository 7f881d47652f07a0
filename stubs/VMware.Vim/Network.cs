// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
namespace VMware.Vim
{
    public class Network : ManagedEntity
    {
        public Network(VimClient client, ManagedObjectReference moRef)
            : base(client, moRef)
        {
        }
    }
}
