// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
namespace VMware.Vim
{
    public class TaskInfo
    {
        public TaskInfoState State { get; set; }
        public int? Progress { get; set; }
        public LocalizedMethodFault Error { get; set; }
    }
}
