// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
namespace VMware.Vim
{
    public class PropertyCollector : ViewBase
    {
        public PropertyCollector(VimClient client, ManagedObjectReference moRef)
            : base(client, moRef)
        {
        }

        public ObjectContent[] RetrieveProperties(PropertyFilterSpec[] specSet)
        {
            return null;
        }
    }
}
