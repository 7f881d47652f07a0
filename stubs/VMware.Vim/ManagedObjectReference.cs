// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
namespace VMware.Vim
{
    public class ManagedObjectReference
    {
        public string Type { get; set; }
        public string Value { get; set; }

        public override string ToString()
        {
            return Type + "-" + Value;
        }
    }
}
