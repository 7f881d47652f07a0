// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
namespace VMware.Vim
{
    public class ManagedEntity : ViewBase
    {
        public ManagedEntity(VimClient client, ManagedObjectReference moRef)
            : base(client, moRef)
        {
        }

        public string Name { get; set; }
        public ManagedObjectReference Parent { get; set; }
    }
}
