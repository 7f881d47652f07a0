/*
 * Provides typed lookups over VimClient entity views, plus task progress reporting. The generic
 * Find methods cast untyped results to the requested ManagedEntity type. The relation lookups
 * fetch every view of a type and match managed object reference values in memory, returning null
 * when nothing matches. These cover the host of a VM, the datacenter of a compute resource and the
 * VM folder of a datacenter. SendProgress turns a task's current state into one progress report,
 * then throws if that task ended in error.
 */
using AutomationMachine.Data.Threading;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using global::VMware.Vim;

namespace AM.Hypervisor.VMware.Vim.Utilities
{
    internal static partial class VimClientExtensions
    {
        public static IEnumerable<T> FindEntityViewsEx<T>(this VimClient client, ManagedObjectReference beginEntity = null,
            NameValueCollection filter = null, string[] properties = null) where T : ManagedEntity
        {
            return client.FindEntityViews(typeof(T), beginEntity, filter, properties).Cast<T>();
        }

        public static T FindEntityViewEx<T>(this VimClient client, ManagedObjectReference beginEntity = null,
            NameValueCollection filter = null, string[] properties = null) where T : ManagedEntity
        {
            return (T) client.FindEntityView(typeof(T), beginEntity, filter, properties);
        }

        public static T FindEntityViewByName<T>(this VimClient client, string name, string[] properties = null) where T : ManagedEntity
        {
            // Escaping and anchoring make the filter match the whole name literally, so "web.01"
            // becomes ^web\.01$ and neither "web-01" nor "web.01-old" matches.
            var nameFilter = "^" + Regex.Escape(name) + "$";
            return client.FindEntityViewEx<T>(null, new NameValueCollection() { { "Name", nameFilter } }, properties);
        }

        public static HostSystem GetHost(this VimClient client, VirtualMachine virtualMachine)
        {
            // Reference values are compared rather than objects, hosts with no VM list are
            // skipped, and null comes back when no host lists the VM.
            return client.FindEntityViewsEx<HostSystem>().FirstOrDefault(h => h.Vm != null && h.Vm.Any(vmRef => vmRef.Value == virtualMachine.MoRef.Value));
        }

        public static Datacenter GetDatacenterEntityView(this VimClient client, ComputeResource hostComputeResource)
        {
            // A datacenter matches when its host folder is the compute resource's parent.
            return client.FindEntityViewsEx<Datacenter>().FirstOrDefault(dc => dc.HostFolder.Value == hostComputeResource.Parent.Value);
        }

        public static VirtualDevice GetNetworkCard(this VirtualMachine template, string name)
        {
            // Only network-backed devices are considered, and the backing device name is compared
            // ignoring case.
            return template.Config.Hardware.Device.FirstOrDefault(d => d.Backing is VirtualEthernetCardNetworkBackingInfo &&
                                                  ((VirtualEthernetCardNetworkBackingInfo) d.Backing).DeviceName.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public static Folder GetFolderEntityView(this VimClient client, Datacenter dataCenter)
        {
            return client.FindEntityViewsEx<Folder>().FirstOrDefault(f => f.MoRef.Value == dataCenter.VmFolder.Value);
        }

        public static void SendProgress(this Task task, IProgress<IProgressInfo> progress, string machineName, string taskName)
        {
            var progressInfo = new HypervisorProgressInfo
            {
                MachineName = machineName,
                Text = taskName,
                Progress = task.Info.Progress ?? 0,
                Completed = task.Info.State == TaskInfoState.success || task.Info.State == TaskInfoState.error,
                Failed = task.Info.State == TaskInfoState.error,
                Details = task.Info.State == TaskInfoState.error ? task.Info.Error.LocalizedMessage : string.Empty
            };

            // A finished task, whether it succeeded or failed, is reported at 100 even if its own
            // progress was null (reported as 0) or lower.
            if (progressInfo.Completed)
            {
                progressInfo.Progress = 100;
            }

            progress.Report(progressInfo);

            // The failure is reported first so listeners see it, and is then raised as an
            // exception carrying the error's localized message.
            if (progressInfo.Failed)
            {
                throw new Exception("Operation failed. " + progressInfo.Details);
            }
        }
    }
}
