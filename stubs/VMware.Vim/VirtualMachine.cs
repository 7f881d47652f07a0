// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
using System;
using System.Linq;

namespace VMware.Vim
{
    /// <summary>
    /// Simulates VM operations on a shared in-memory server: each looks up the server's copy,
    /// checks any required power state, then changes that copy or the server's state, deferring
    /// some guest changes to the next refresh.
    /// </summary>
    public class VirtualMachine : ManagedEntity
    {
        public VirtualMachine(VimClient client, ManagedObjectReference moRef)
            : base(client, moRef)
        {
        }

        public VirtualMachineSummary Summary { get; set; }
        public VirtualMachineConfigInfo Config { get; set; }
        public GuestInfo Guest { get; set; }
        public VirtualMachineRuntimeInfo Runtime { get; set; }

        /// <summary>
        /// What the guest still does after a power operation; it is done at this VM's next UpdateViewData.
        /// </summary>
        internal Action GuestPending { get; set; }

        private string FolderPath => Config.Files.VmPathName.Substring(0, Config.Files.VmPathName.LastIndexOf('/') + 1);

        /// <summary>
        /// The host argument is ignored, whereas vSphere powers the VM on on that host.
        /// </summary>
        public ManagedObjectReference PowerOnVM_Task(ManagedObjectReference host)
        {
            return RunTask(VirtualMachinePowerState.poweredOff, vm =>
            {
                vm.Runtime.PowerState = VirtualMachinePowerState.poweredOn;
                vm.GuestPending = () => vm.Guest.ToolsStatus = VirtualMachineToolsStatus.toolsOk;
            });
        }

        public ManagedObjectReference PowerOffVM_Task()
        {
            return RunTask(VirtualMachinePowerState.poweredOn, vm => vm.PowerOff());
        }

        public ManagedObjectReference ResetVM_Task()
        {
            return RunTask(VirtualMachinePowerState.poweredOn, vm =>
            {
                vm.Guest.ToolsStatus = VirtualMachineToolsStatus.toolsNotRunning;
                vm.GuestPending = () => vm.Guest.ToolsStatus = VirtualMachineToolsStatus.toolsOk;
            });
        }

        public void ShutdownGuest()
        {
            var vm = Master(VirtualMachinePowerState.poweredOn);
            vm.GuestPending = vm.PowerOff;
        }

        public ManagedObjectReference Destroy_Task()
        {
            return RunTask(VirtualMachinePowerState.poweredOff, vm =>
            {
                Server.Remove(vm);
                Server.Files.RemoveWhere(f => f.StartsWith(vm.FolderPath));
            });
        }

        public void UnregisterVM()
        {
            Server.Remove(Master(VirtualMachinePowerState.poweredOff));
        }

        /// <summary>
        /// Only the spec's device changes are applied; vSphere also applies its CPU, memory and
        /// other settings.
        /// </summary>
        public ManagedObjectReference ReconfigVM_Task(VirtualMachineConfigSpec spec)
        {
            return RunTask(null, vm => Server.ApplyDeviceChanges(vm, spec.DeviceChange));
        }

        public ManagedObjectReference CloneVM_Task(ManagedObjectReference folder, string name, VirtualMachineCloneSpec spec)
        {
            return RunTask(null, vm =>
            {
                var dataStore = "[" + Server.Get<Datastore>(spec.Location.Datastore).Name + "]";
                var clone = Server.CreateVirtualMachine(new VirtualMachineConfigSpec
                {
                    Name = name,
                    NumCPUs = spec.Config?.NumCPUs ?? vm.Config.Hardware.NumCPU,
                    MemoryMB = spec.Config?.MemoryMB ?? vm.Config.Hardware.MemoryMB,
                    Files = new VirtualMachineFileInfo { VmPathName = dataStore },
                    DeviceChange = vm.Config.Hardware.Device
                        .Select(d => new VirtualDeviceConfigSpec { Operation = VirtualDeviceConfigSpecOperation.add, Device = d })
                        .Concat(spec.Config?.DeviceChange ?? new VirtualDeviceConfigSpec[0]).ToArray()
                }, spec.Location.Host ?? vm.Runtime.Host, folder);

                var disks = clone.Config.Hardware.Device.Select(d => d.Backing).OfType<VirtualDiskFlatVer2BackingInfo>().ToList();
                for (var i = 0; i < disks.Count; i++)
                {
                    var target = dataStore + " " + name + "/" + name + (i == 0 ? string.Empty : "_" + i) + ".vmdk";
                    Server.CopyVirtualDisk(disks[i].FileName, target, false, false);
                    disks[i].FileName = target;
                }
            });
        }

        /// <summary>
        /// Name, description, memory and quiesce are ignored here; only a numbered .vmsn file is
        /// added to the server's files.
        /// </summary>
        public ManagedObjectReference CreateSnapshot_Task(string name, string description, bool memory, bool quiesce)
        {
            return RunTask(null, vm =>
            {
                var snapshots = Server.Files.Count(f => f.StartsWith(vm.FolderPath) && f.EndsWith(".vmsn"));
                Server.Files.Add(vm.FolderPath + vm.Name + "-Snapshot" + (snapshots + 1) + ".vmsn");
            });
        }

        public void MarkAsTemplate()
        {
            Master(VirtualMachinePowerState.poweredOff).Config.Template = true;
        }

        private void PowerOff()
        {
            Runtime.PowerState = VirtualMachinePowerState.poweredOff;
            Guest.ToolsStatus = VirtualMachineToolsStatus.toolsNotRunning;
            GuestPending = null;
        }

        private VirtualMachine Master(VirtualMachinePowerState? powerState)
        {
            var vm = Server.Get<VirtualMachine>(MoRef);
            if (powerState != null && vm.Runtime.PowerState != powerState)
            {
                throw new InvalidOperationException("The attempted operation cannot be performed in the current state (" + vm.Runtime.PowerState + ").");
            }

            return vm;
        }

        private ManagedObjectReference RunTask(VirtualMachinePowerState? powerState, Action<VirtualMachine> work)
        {
            return Server.RunTask(() => work(Master(powerState)));
        }
    }
}
