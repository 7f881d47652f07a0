// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
namespace VMware.Vim
{
    public class ClusterComputeResource : ComputeResource
    {
        public ClusterComputeResource(VimClient client, ManagedObjectReference moRef)
            : base(client, moRef)
        {
        }
    }
}
