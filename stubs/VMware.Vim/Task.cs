// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
namespace VMware.Vim
{
    public class Task : ViewBase
    {
        public Task(VimClient client, ManagedObjectReference moRef)
            : base(client, moRef)
        {
        }

        public TaskInfo Info { get; set; }
    }
}
