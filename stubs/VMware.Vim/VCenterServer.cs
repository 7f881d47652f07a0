// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace VMware.Vim
{
    /// <summary>
    /// An in-memory vCenter server, reached by a VimClient that logs into a URL with this server's host name.
    /// </summary>
    public class VCenterServer
    {
        private static readonly ConcurrentDictionary<string, VCenterServer> _servers = new ConcurrentDictionary<string, VCenterServer>();

        private readonly Dictionary<string, ViewBase> _objects = new Dictionary<string, ViewBase>();
        private readonly string _user;
        private readonly string _password;
        private int _lastId;

        public VCenterServer(string url, string user, string password)
        {
            _user = user;
            _password = password;
            ServiceContent = new ServiceContent
            {
                About = new AboutInfo { InstanceUuid = Guid.NewGuid().ToString() },
                RootFolder = Add(new Folder(null, Reference<Folder>("group-d")) { Name = "Datacenters" }).MoRef,
                PropertyCollector = new ManagedObjectReference { Type = nameof(PropertyCollector), Value = "propertyCollector" },
                VirtualDiskManager = new ManagedObjectReference { Type = nameof(VirtualDiskManager), Value = "virtualDiskManager" }
            };
            // Servers are found by host name alone, so the URL's scheme, port and path play no
            // part, and a later server with the same host name replaces this one.
            _servers[new Uri(url).Host] = this;
        }

        public ServiceContent ServiceContent { get; }

        /// <summary>
        /// The files of all datastores, each as "[dataStore] folder/file".
        /// </summary>
        internal HashSet<string> Files { get; } = new HashSet<string>();

        public ManagedObjectReference AddDatacenter(string name)
        {
            var dataCenter = Add(new Datacenter(null, Reference<Datacenter>("datacenter-")) { Name = name, Parent = ServiceContent.RootFolder });
            dataCenter.HostFolder = Add(new Folder(null, Reference<Folder>("group-h")) { Name = "host", Parent = dataCenter.MoRef }).MoRef;
            dataCenter.VmFolder = Add(new Folder(null, Reference<Folder>("group-v")) { Name = "vm", Parent = dataCenter.MoRef }).MoRef;
            return dataCenter.MoRef;
        }

        public ManagedObjectReference AddCluster(string name, ManagedObjectReference dataCenter)
        {
            // The cluster's resource pool gets a reference but no object, so a view of it cannot
            // be fetched, unlike on vCenter, where a cluster's root pool is a real object.
            var resourcePool = new ManagedObjectReference { Type = "ResourcePool", Value = "resgroup-" + ++_lastId };
            var parent = Get<Datacenter>(dataCenter).HostFolder;
            return Add(new ClusterComputeResource(null, Reference<ClusterComputeResource>("domain-c")) { Name = name, Parent = parent, ResourcePool = resourcePool }).MoRef;
        }

        public ManagedObjectReference AddHost(string name, ManagedObjectReference cluster)
        {
            return Add(new HostSystem(null, Reference<HostSystem>("host-")) { Name = name, Parent = cluster, Vm = new ManagedObjectReference[0] }).MoRef;
        }

        public ManagedObjectReference AddDatastore(string name, ManagedObjectReference dataCenter, params string[] files)
        {
            Files.UnionWith(files.Select(f => "[" + name + "] " + f));
            var browser = Add(new HostDatastoreBrowser(null, Reference<HostDatastoreBrowser>("datastoreBrowser-"))).MoRef;
            return Add(new Datastore(null, Reference<Datastore>("datastore-")) { Name = name, Parent = dataCenter, Browser = browser }).MoRef;
        }

        public ManagedObjectReference AddNetwork(string name, ManagedObjectReference dataCenter)
        {
            return Add(new Network(null, Reference<Network>("network-")) { Name = name, Parent = dataCenter }).MoRef;
        }

        /// <summary>
        /// Adds a powered-off VM, or a template, in "[dataStore] name/name.vmx" with a network card and a disk "[dataStore] name/name.vmdk".
        /// </summary>
        public ManagedObjectReference AddVirtualMachine(string name, ManagedObjectReference host, string dataStore, string network, int numCpu, int memoryMb, bool template)
        {
            var dataCenter = SelfAndAncestors(host).OfType<Datacenter>().First();
            var disk = "[" + dataStore + "] " + name + "/" + name + ".vmdk";
            Files.UnionWith(new[] { disk, Flat(disk) });
            var vm = CreateVirtualMachine(new VirtualMachineConfigSpec
            {
                Name = name,
                NumCPUs = numCpu,
                MemoryMB = memoryMb,
                Files = new VirtualMachineFileInfo { VmPathName = "[" + dataStore + "]" },
                DeviceChange = new[]
                {
                    new VirtualDeviceConfigSpec { Operation = VirtualDeviceConfigSpecOperation.add, Device = new VirtualE1000e
                        { Backing = new VirtualEthernetCardNetworkBackingInfo { DeviceName = network }, Connectable = new VirtualDeviceConnectInfo() } },
                    new VirtualDeviceConfigSpec { Operation = VirtualDeviceConfigSpecOperation.add, Device = new VirtualDisk
                        { Backing = new VirtualDiskFlatVer2BackingInfo { DiskMode = "persistent", FileName = disk } } }
                }
            }, host, dataCenter.VmFolder);
            vm.Config.Template = template;
            return vm.MoRef;
        }

        internal static VCenterServer Login(string host, string user, string password)
        {
            if (!_servers.TryGetValue(host, out var server))
            {
                throw new InvalidOperationException("The remote name could not be resolved: '" + host + "'.");
            }

            if (user != server._user || password != server._password)
            {
                throw new InvalidOperationException("Cannot complete login due to an incorrect user name or password.");
            }

            return server;
        }

        internal T Get<T>(ManagedObjectReference moRef) where T : ViewBase
        {
            if (moRef == null || !_objects.TryGetValue(moRef.Value, out var entity))
            {
                throw new InvalidOperationException("The object " + moRef + " has already been deleted or has not been completely created.");
            }

            return (T) entity;
        }

        internal ViewBase GetView(VimClient client, ManagedObjectReference moRef)
        {
            var view = (ViewBase) Activator.CreateInstance(Get<ViewBase>(moRef).GetType(), client, moRef);
            Read(view, false);
            return view;
        }

        internal IList<ViewBase> FindEntityViews(VimClient client, Type viewType, ManagedObjectReference beginEntity, NameValueCollection filter)
        {
            return _objects.Values
                .Where(e => viewType.IsInstanceOfType(e) && (beginEntity == null || SelfAndAncestors(e.MoRef).Any(a => a.MoRef.Value == beginEntity.Value)))
                .Where(e => filter == null || filter.AllKeys.All(key => Regex.IsMatch(
                    Convert.ToString(e.GetType().GetProperty(key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(e)), filter[key])))
                .Select(e => GetView(client, e.MoRef))
                .ToList();
        }

        /// <summary>
        /// Copies the server's state of the object into its view; an update also lets a VM's guest finish what it does.
        /// </summary>
        internal void Read(ViewBase view, bool update)
        {
            var entity = Get<ViewBase>(view.MoRef);
            // A real guest changes state on its own schedule; here the pending change lands at the
            // first refreshing read, however soon after the operation that read comes.
            if (update && entity is VirtualMachine vm && vm.GuestPending != null)
            {
                vm.GuestPending();
                vm.GuestPending = null;
            }

            CopyProperties(entity, view);
        }

        internal ManagedObjectReference RunTask(Action work)
        {
            // The work runs to the end before the task reference is returned, so the task is
            // already finished, whereas vCenter runs tasks asynchronously and callers must wait on
            // them. Only InvalidOperationException turns into a task error, and any other
            // exception escapes from the method that started the task.
            var info = new TaskInfo { State = TaskInfoState.success, Progress = 100 };
            try
            {
                work();
            }
            catch (InvalidOperationException exception)
            {
                info = new TaskInfo { State = TaskInfoState.error, Error = new LocalizedMethodFault { LocalizedMessage = exception.Message } };
            }

            return Add(new Task(null, Reference<Task>("task-")) { Info = info }).MoRef;
        }

        internal VirtualMachine CreateVirtualMachine(VirtualMachineConfigSpec spec, ManagedObjectReference host, ManagedObjectReference folder)
        {
            // Names must be unique across the whole server here, while vCenter rejects a duplicate
            // name only within the same folder.
            if (_objects.Values.OfType<VirtualMachine>().Any(v => v.Name == spec.Name))
            {
                throw new InvalidOperationException("The name '" + spec.Name + "' already exists.");
            }

            var moRef = Reference<VirtualMachine>("vm-");
            var vmx = spec.Files.VmPathName.Trim() + " " + spec.Name + "/" + spec.Name + ".vmx";
            var vm = new VirtualMachine(null, moRef)
            {
                Name = spec.Name,
                Parent = folder,
                Summary = new VirtualMachineSummary { Vm = moRef },
                Config = new VirtualMachineConfigInfo
                {
                    Hardware = new VirtualHardware { NumCPU = spec.NumCPUs ?? 1, MemoryMB = (int) (spec.MemoryMB ?? 0), Device = new VirtualDevice[0] },
                    Files = new VirtualMachineFileInfo { VmPathName = vmx }
                },
                Guest = new GuestInfo { ToolsStatus = VirtualMachineToolsStatus.toolsNotRunning },
                Runtime = new VirtualMachineRuntimeInfo { PowerState = VirtualMachinePowerState.poweredOff, Host = host }
            };
            ApplyDeviceChanges(vm, spec.DeviceChange);

            var hostSystem = Get<HostSystem>(host);
            hostSystem.Vm = hostSystem.Vm.Concat(new[] { moRef }).ToArray();
            Files.Add(vmx);
            return Add(vm);
        }

        internal void Remove(VirtualMachine vm)
        {
            var host = Get<HostSystem>(vm.Runtime.Host);
            host.Vm = host.Vm.Where(r => r.Value != vm.MoRef.Value).ToArray();
            _objects.Remove(vm.MoRef.Value);
        }

        internal void ApplyDeviceChanges(VirtualMachine vm, VirtualDeviceConfigSpec[] changes)
        {
            var devices = vm.Config.Hardware.Device.ToList();
            foreach (var change in changes ?? new VirtualDeviceConfigSpec[0])
            {
                var device = (VirtualDevice) Copy(change.Device);
                var index = devices.FindIndex(d => d.Key == device.Key);
                if (change.Operation == VirtualDeviceConfigSpecOperation.add)
                {
                    // No file operation is honoured: adding a disk whose file is missing always
                    // fails, whereas vCenter creates the file when the spec asks for creation.
                    var file = (device.Backing as VirtualDiskFlatVer2BackingInfo)?.FileName;
                    if (file != null && !Files.Contains(file))
                    {
                        throw new InvalidOperationException("File " + file + " was not found.");
                    }

                    if (device.Key <= 0 || index >= 0)
                    {
                        device.Key = devices.Select(d => d.Key).DefaultIfEmpty(0).Max() + 1;
                    }

                    devices.Add(device);
                }
                else if (index < 0)
                {
                    throw new InvalidOperationException("The device '" + device.Key + "' was not found.");
                }
                else if (change.Operation == VirtualDeviceConfigSpecOperation.edit)
                {
                    devices[index] = device;
                }
                else
                {
                    devices.RemoveAt(index);
                }
            }

            vm.Config.Hardware.Device = devices.ToArray();
        }

        /// <summary>
        /// Copies or moves a disk's descriptor and, where there is one, its "-flat.vmdk" extent.
        /// </summary>
        internal void CopyVirtualDisk(string source, string target, bool force, bool move)
        {
            if (!Files.Contains(source))
            {
                throw new InvalidOperationException("File " + source + " was not found.");
            }

            if (Files.Contains(target) && !force)
            {
                throw new InvalidOperationException("File " + target + " already exists.");
            }

            foreach (var (from, to) in new[] { (source, target), (Flat(source), Flat(target)) }.Where(p => Files.Contains(p.Item1)).ToList())
            {
                if (move)
                {
                    Files.Remove(from);
                }

                Files.Add(to);
            }
        }

        internal void DeleteVirtualDisk(string name)
        {
            if (!Files.Remove(name))
            {
                throw new InvalidOperationException("File " + name + " was not found.");
            }

            Files.Remove(Flat(name));
        }

        private static string Flat(string disk)
        {
            return Regex.Replace(disk, @"\.vmdk$", "-flat.vmdk");
        }

        private IEnumerable<ViewBase> SelfAndAncestors(ManagedObjectReference moRef)
        {
            for (var current = moRef; current != null; current = (_objects[current.Value] as ManagedEntity)?.Parent)
            {
                yield return _objects[current.Value];
            }
        }

        private T Add<T>(T entity) where T : ViewBase
        {
            _objects.Add(entity.MoRef.Value, entity);
            return entity;
        }

        private ManagedObjectReference Reference<T>(string prefix)
        {
            return new ManagedObjectReference { Type = typeof(T).Name, Value = prefix + ++_lastId };
        }

        private static void CopyProperties(object source, object target)
        {
            foreach (var property in source.GetType().GetProperties().Where(p => p.GetSetMethod() != null))
            {
                property.SetValue(target, Copy(property.GetValue(source)));
            }
        }

        private static object Copy(object value)
        {
            if (value == null || value is string || value.GetType().IsValueType)
            {
                return value;
            }

            if (value is Array array)
            {
                var copy = (Array) array.Clone();
                for (var i = 0; i < copy.Length; i++)
                {
                    copy.SetValue(Copy(copy.GetValue(i)), i);
                }

                return copy;
            }

            var result = Activator.CreateInstance(value.GetType());
            CopyProperties(value, result);
            return result;
        }
    }
}
