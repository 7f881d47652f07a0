// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
namespace VMware.Vim
{
    public class ViewBase
    {
        public ViewBase(VimClient client, ManagedObjectReference moRef)
        {
            Client = client;
            MoRef = moRef;
        }

        public VimClient Client { get; }
        public ManagedObjectReference MoRef { get; }

        internal VCenterServer Server => Client.Server;

        public void UpdateViewData()
        {
            Server.Read(this, true);
        }
    }
}
