/*
 * Wraps one logged-in VIM session (_client) behind the IAMHypervisor operations: listing
 * inventory, creating, cloning, powering, deleting and reconfiguring virtual machines, and moving
 * or copying virtual disk files. A Connect overload must run first, since every other member
 * queries or drives the server through that shared client, as does the DataStoreFileManager built
 * over it in the constructor. Server-side operations return a task reference that WaitForTask
 * polls once a second, passing progress to the caller's IProgress. Blocking SDK lookups are often
 * wrapped in Task.Run so the async methods don't block the caller's thread. Dispose ends the
 * session.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using VMware.Vim;
using AM.Hypervisor.VMware.Vim.Properties;
using AM.Hypervisor.VMware.Vim.Utilities;
using AutomationMachine.Data.Threading;
using AutomationMachine.Hypervisor.Entities;
using Task = System.Threading.Tasks.Task;
using VirtualMachine = AutomationMachine.Hypervisor.Entities.VirtualMachine;
using VirtualMachinePowerState = AutomationMachine.Hypervisor.Entities.VirtualMachinePowerState;

namespace AM.Hypervisor.VMware.Vim
{
    public class VmWareVimClient : IAMHypervisor, IDisposable
    {
        /// <summary>
        /// Path that Connect adds when the caller's URI does not already point at the SDK endpoint.
        /// </summary>
        private const string SdkUrlSuffix = "/sdk";

        /// <summary>
        /// Created once per instance and shared by every method and by FileManager, so a single
        /// login serves all later calls.
        /// </summary>
        private readonly VimClient _client = new VimClientImpl();
        /// <summary>
        /// Kept from the four-argument Connect. The other Connect overloads leave the client's
        /// certificate setting as it already is.
        /// </summary>
        private bool _ignoreCertificateErrors;

        /// <summary>
        /// Null when the client or its ServiceContent is null, for example before a login has
        /// filled ServiceContent in.
        /// </summary>
        public string ServerId => _client?.ServiceContent?.About.InstanceUuid;

        public string ServerRootUrl
        {
            get
            {
                var uri = new Uri(_client.ServiceUrl);
                return $"{uri.Scheme}://{uri.Host}";
            }
        }

        public DataStoreFileManager FileManager { get; }


        public VmWareVimClient()
        {
            // The file manager gets the same client, so it only works once this instance has
            // logged in.
            FileManager = new DataStoreFileManager(_client);
        }

        public void Connect(Uri serverUri, string user, string password, bool ignoreCertificateErrors)
        {
            // Set before logging in so the TLS handshake made by Login already uses this setting.
            _ignoreCertificateErrors = ignoreCertificateErrors;
            _client.IgnoreServerCertificateErrors = _ignoreCertificateErrors;
            Connect(serverUri, user, password);
        }

        public void Connect(Uri serverUri, string user, string password)
        {
            try
            {
                var connectUri = serverUri;
                if (!serverUri.AbsolutePath.Equals(SdkUrlSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    connectUri = new Uri(serverUri, SdkUrlSuffix);
                }
                _client.Login(connectUri.ToString(), user, password);
            }
            catch (Exception exception)
            {
                // Every login failure, including a NullReferenceException from a null serverUri,
                // is rethrown as HypervisorConnectionException carrying the original message and
                // the inner exception.
                throw new HypervisorConnectionException(serverUri?.ToString(), $"Unable to connect to \"{serverUri}\". {exception.Message}", exception);
            }
        }

        public async Task Connect(Uri serverUri, string user, string password, IProgress<IProgressInfo> progress)
        {
            // Runs the blocking Connect on the thread pool. A single progress message goes out
            // before the attempt, and none after it. A failure reaches the caller when the
            // returned task is awaited.
            await Task.Run(() =>
            {
                progress.Report(
                    new ProgressInfo
                    {
                        Text = $"Connecting to {serverUri}"
                    }
                );

                Connect(serverUri, user, password);
            });
        }

        /// <summary>
        /// Gathers the lookup lists a VM-creation form needs. Each server query is awaited in turn
        /// rather than in parallel, so the total time is the sum of the queries. The two fixed
        /// lists come from local code.
        /// </summary>
        public async Task<VirtualMachineDetails> GetVirtualMachineDetails(string dataStorePath)
        {
            var hosts = await GetHosts();
            var dataStores = await GetDataStores();
            var networks = await GetNetworks();
            var createFromOptions = GetCreateFromOptions();
            var guestOperatingSystems = GetGuestOperatingSystems();
            var templates = await GetTemplates();

            return new VirtualMachineDetails
            {
                Hosts = hosts,
                DataStores = dataStores,
                Networks = networks,
                CreateFromOptions = createFromOptions,
                GuestOperatingSystems = guestOperatingSystems,
                Templates = templates
            };
        }

        public async Task<List<VirtualMachine>> GetVirtualMachines()
        {
            // Passing null as the property list fetches full views. Entries whose Config is null
            // are dropped, as are templates, so only regular VMs with a loaded configuration come
            // back.
            return await Task.Run(() =>
                _client.FindEntityViews(typeof(global::VMware.Vim.VirtualMachine), null, new NameValueCollection(), null)
                    .Cast<global::VMware.Vim.VirtualMachine>()
                    .Where(vm => null != vm.Config && !vm.Config.Template)
                    .Select(vm => vm.ToAmVirtualMachine())
                    .ToList()
            );
        }

        public Task<VirtualMachine> GetVirtualMachine(string name)
        {
            return GetVirtualMachine(name, false);
        }

        public async Task<VirtualMachine> GetVirtualMachine(string name, bool throwIfVmDoesNotExist)
        {
            // A missing name gives a null view. Depending on the flag, that null either becomes
            // VirtualMachineNotFoundException or comes back to the caller as a null result.
            var vm = await Task.Run(() => _client.FindEntityViewByName<global::VMware.Vim.VirtualMachine>(name));

            if (throwIfVmDoesNotExist)
            {
                ThrowIfVirtualMachineDoesNotExist(vm, name);
            }

            return vm?.ToAmVirtualMachine();
        }

        public async Task<List<Host>> GetHosts()
        {
            // Only the Name property is fetched to keep the query small. The Id is the managed
            // object reference in text form, and the list is sorted by name.
            return await Task.Run(() =>
                _client.FindEntityViewsEx<HostSystem>(null, null, new[] {"Name"})
                    .Select(h => new Host {Id = h.MoRef.ToString(), Name = h.Name})
                    .OrderBy(h => h.Name)
                    .ToList()
            );
        }

        public async Task<List<DataStore>> GetDataStores()
        {
            return await Task.Run(() =>
                _client.FindEntityViewsEx<global::VMware.Vim.Datastore>(null, null, new[] {"Name"})
                    .Select(d => new DataStore {Id = d.MoRef.ToString(), Name = d.Name})
                    .OrderBy(ds => ds.Name)
                    .ToList()
            );
        }

        public async Task<List<NetworkInfo>> GetNetworks()
        {
            // Unlike hosts and datastores, networks carry only their name and no reference Id.
            return await Task.Run(() =>
                _client.FindEntityViewsEx<global::VMware.Vim.Network>(null, null, new[] {"Name"})
                    .Select(n => new NetworkInfo {Name = n.Name})
                    .OrderBy(n => n.Name)
                    .ToList()
            );
        }

        /// <summary>
        /// A fixed list that does not depend on the server. It is returned as a new list on each
        /// call.
        /// </summary>
        public List<CreateFromOption> GetCreateFromOptions()
        {
            return new List<CreateFromOption>
            {
                CreateFromOption.Template,
                CreateFromOption.VirtualDisk
            };
        }

        public async Task<List<VirtualDiskInfo>> GetVirtualDisks(string dataStorePath)
        {
            // Accepts "[name] folder". Group 1 is the datastore name and group 3 is the folder
            // after exactly one space. The match is not anchored, so text before the bracket is
            // ignored and the first bracketed part wins. "[ds1] vms/a" gives ds1 and vms/a.
            // "[ds1]" and "[ds1]vms" both give an empty folder.
            var regex = new Regex(@"\[(.*?)\]( (.*))?", RegexOptions.IgnoreCase);
            if (!regex.IsMatch(dataStorePath))
            {
                throw new ArgumentException("Invalid datastore path.", nameof(dataStorePath));
            }

            var result = regex.Matches(dataStorePath)[0];
            var dataStoreName = result.Groups[1].Value;
            var folderPath = result.Groups[3].Value;
            if (string.IsNullOrEmpty(folderPath))
            {
                // An empty folder becomes "/", so "[ds1]" searches from "[ds1] /", the datastore
                // root.
                folderPath = "/";
            }

            // Only Name and Browser are fetched, which is enough to build the search path and
            // reach the datastore's browser object.
            var dataStore = _client.FindEntityViewByName<global::VMware.Vim.Datastore>(dataStoreName, new[] {"Name", "Browser"});
            if (dataStore == null)
            {
                throw new Exception("Datastore \"" + dataStoreName + "\" not found.");
            }

            // The disk query with an empty filter matches virtual disk files of any kind, and
            // names are matched without regard to case.
            var searchSpec = new HostDatastoreBrowserSearchSpec
            {
                Query = new FileQuery[] {new VmDiskFileQuery {Filter = new VmDiskFileQueryFilter()}},
                SearchCaseInsensitive = true
            };

            var browser = (HostDatastoreBrowser) _client.GetView(dataStore.Browser, null);
            // Searches the given folder and every folder below it, giving one result per folder
            // that was searched.
            var results = await Task.Run(() => browser.SearchDatastoreSubFolders($"[{dataStore.Name}] {folderPath}", searchSpec));

            var virtualDisks = new List<VirtualDiskInfo>();
            foreach (var searchResult in results)
            {
                // Folders with no matching files have a null File array and are skipped, so an
                // empty datastore gives an empty list, not an error.
                if (searchResult.File != null)
                {
                    virtualDisks.AddRange(
                        searchResult.File.Select(
                            f =>
                                new VirtualDiskInfo
                                {
                                    DataStore = dataStore.Name,
                                    FileName = f.Path,
                                    FolderPath = searchResult.FolderPath,
                                    FullName = searchResult.FolderPath + f.Path
                                }));
                }
            }

            return virtualDisks;
        }

        public List<GuestOperatingSystem> GetGuestOperatingSystems()
        {
            // A fixed pair of guest identifiers. It is not queried from the server.
            return new List<GuestOperatingSystem>
            {
                new GuestOperatingSystem {Name = "windows8Server64Guest"},
                new GuestOperatingSystem {Name = "windows9Server64Guest"}
            };
        }

        public async Task<List<VirtualMachineTemplate>> GetTemplates()
        {
            // Fetches only Name and Config.Template, keeping views whose Template flag is true.
            // This is the opposite of the filter in GetVirtualMachines.
            return await Task.Run(() =>
                _client.FindEntityViews(typeof(global::VMware.Vim.VirtualMachine), null, new NameValueCollection(), new []{"Name", "Config.Template"})
                    .Cast<global::VMware.Vim.VirtualMachine>()
                    .Where(vm => null != vm.Config && vm.Config.Template)
                    .Select(t => new VirtualMachineTemplate {Name = t.Name})
                    .OrderBy(t => t.Name)
                    .ToList()
            );
        }

        public async Task<List<DataCenter>> GetDataCenters()
        {
            return await Task.Run(() =>
                _client.FindEntityViewsEx<global::VMware.Vim.Datacenter>(null, null, new[] {"Name"})
                    .Select(dc => new DataCenter {Id = dc.MoRef.ToString(), Name = dc.Name})
                    .OrderBy(dc => dc.Name)
                    .ToList()
            );
        }

        public async Task<List<Cluster>> GetClusters()
        {
            // Unlike the other inventory lists, clusters are returned in the server's order,
            // without sorting.
            return await Task.Run(() =>
                _client.FindEntityViewsEx<ClusterComputeResource>(null, null, new[] {"Name"})
                    .Select(c => new Cluster {Id = c.MoRef.ToString(), Name = c.Name})
                    .ToList()
            );
        }

        /// <summary>
        /// Resolves the host by name on the thread pool, then delegates to the overload that takes
        /// the host view.
        /// </summary>
        private async Task<List<GuestOsDescriptor>> GetGuestOperatingSystems(string hostName)
        {
            var host = await Task.Run(() => _client.FindEntityViewByName<HostSystem>(hostName));
            return await GetGuestOperatingSystems(host);
        }

        private async Task<List<GuestOsDescriptor>> GetGuestOperatingSystems(HostSystem host)
        {
            try
            {
                // Builds a one-off property query that starts at the host. Skip=true leaves the
                // host itself out of the results, and the traversal follows the host's parent link
                // to its ComputeResource. That resource's environmentBrowser property is the only
                // value read.
                var pc = new PropertyCollector(_client, _client.ServiceContent.PropertyCollector);
                var filterSpec = new PropertyFilterSpec
                {
                    ObjectSet = new[]
                    {
                        new ObjectSpec
                        {
                            Obj = host.MoRef,
                            Skip = true,
                            SelectSet = new SelectionSpec[]{
                                new TraversalSpec {
                                    Type = typeof(HostSystem).Name,
                                    Path = "parent",
                                    Skip = false
                                }
                            }
                        }
                    },
                    PropSet = new PropertySpec[]{
                        new PropertySpec {
                            All = false,
                            Type = typeof(ComputeResource).Name,
                            PathSet = new string[]{ "environmentBrowser" }
                        }
                    }
                };

                var retrieveResult = pc.RetrieveProperties(new PropertyFilterSpec[] { filterSpec });
                // Takes the first property of the first object returned. If nothing comes back,
                // First throws, and the catch below wraps that as well.
                var environmentBrowserRef = retrieveResult.First().PropSet
                    .First().Val as ManagedObjectReference;

                var environmentBrowser = new EnvironmentBrowser(_client, environmentBrowserRef);

                // Asks the environment browser for the config options valid on this host, then
                // keeps guest descriptors whose family is windowsGuest and whose support level is
                // supported. Both are compared as the enum names in text form.
                return await Task.Run(() =>
                    environmentBrowser.QueryConfigOption(null, host.MoRef).GuestOSDescriptor
                        .Where(os => os.Family == VirtualMachineGuestOsFamily.windowsGuest.ToString()
                            && os.SupportLevel == GuestOsDescriptorSupportLevel.supported.ToString()
                        )
                        .ToList()
                );
            }
            catch (Exception e)
            {
                // Every failure, from the property query to the filter, surfaces with this one
                // message and the cause as the inner exception.
                throw new Exception("Unable to retrieve supported guest OS list", e);
            }
        }

        public async Task CreateVirtualMachine(VirtualMachineInfo virtualMachineInfo, string imageLocation, IProgress<IProgressInfo> progress)
        {
            // The host's parent is its compute resource. That resource supplies the resource pool
            // and, via the data center, the folder where the new VM is registered.
            var host = _client.FindEntityViewByName<HostSystem>(virtualMachineInfo.Host);
            var computeResource = (ComputeResource) _client.GetView(host.Parent, null);
            var dataCenter = _client.GetDatacenterEntityView(computeResource);
            var folder = _client.GetFolderEntityView(dataCenter);

            // Builds a new VM with one network card, one SAS controller and an existing disk file.
            // The VmPathName names only the datastore, so the server chooses where in it to put
            // the VM's files.
            var configSpec = new VirtualMachineConfigSpec
            {
                Name = virtualMachineInfo.Name,
                MemoryMB = virtualMachineInfo.MemoryMb,
                NumCPUs = virtualMachineInfo.CpuNum,
                GuestId = virtualMachineInfo.GuestOperatingSystemName,
                Files = new VirtualMachineFileInfo {VmPathName = $"[{virtualMachineInfo.DataStoreName}]"},
                Firmware = virtualMachineInfo.GuestOperatingSystemFirmware.ToGuestOsDescriptorFirmwareType().ToString(),
                BootOptions = new VirtualMachineBootOptions { EfiSecureBootEnabled = virtualMachineInfo.IsEfiBootEnabled },
                DeviceChange =
                    new[]
                    {
                        // ethernet
                        new VirtualDeviceConfigSpec
                        {
                            // Every device here is added. The disk backing names a file with no
                            // file operation set, so an existing disk is attached rather than a
                            // new one created.
                            Operation = VirtualDeviceConfigSpecOperation.add,
                            Device =
                                new VirtualE1000e
                                {
                                    Backing = new VirtualEthernetCardNetworkBackingInfo { DeviceName = virtualMachineInfo.NetworkName },
                                    Connectable = new VirtualDeviceConnectInfo { StartConnected = true }
                                }
                        },
                        // controller
                        new VirtualDeviceConfigSpec
                        {
                            Operation = VirtualDeviceConfigSpecOperation.add,
                            Device =
                                new VirtualLsiLogicSASController
                                {
                                    SharedBus = VirtualSCSISharing.noSharing,
                                    Key = -1
                                }
                        },
                        // attach disk
                        new VirtualDeviceConfigSpec
                        {
                            Operation = VirtualDeviceConfigSpecOperation.add,
                            Device =
                                new VirtualDisk
                                {
                                    Backing = new VirtualDiskFlatVer2BackingInfo
                                    {
                                        DiskMode = "persistent",
                                        FileName = $"{imageLocation.TrimEnd('/')}/{virtualMachineInfo.VirtualDiskName}"
                                    },
                                    Connectable = new VirtualDeviceConnectInfo { StartConnected = true },
                                    ControllerKey = -1,
                                    UnitNumber = 0
                                }
                        }
                    }
            };

            // Creates the VM in the data center's folder, in the host's resource pool and on that
            // host. The returned task reference is then polled until it leaves the queued or
            // running state.
            var task = folder.CreateVM_Task(configSpec, computeResource.ResourcePool, host.MoRef);

            await WaitForTask(task, virtualMachineInfo.Name, $"Creating virtual machine \"{virtualMachineInfo.Name}\"", progress);
        }

        public async Task CreateVirtualMachineFromTemplate(VirtualMachineInfo virtualMachineInfo, IProgress<IProgressInfo> progress)
        {
            // The template is looked up by its name as a VM. The host, datastore and compute
            // resource resolve the same way as in CreateVirtualMachine.
            var vm = _client.FindEntityViewByName<global::VMware.Vim.VirtualMachine>(virtualMachineInfo.Template.Name);
            var host = _client.FindEntityViewByName<HostSystem>(virtualMachineInfo.Host);
            var dataStore = _client.FindEntityViewByName<global::VMware.Vim.Datastore>(virtualMachineInfo.DataStoreName);
            var computeResource = (ComputeResource) _client.GetView(host.Parent, null);
            var dataCenter = _client.GetDatacenterEntityView(computeResource);

            var vAdapter = new VirtualEthernetCardNetworkBackingInfo
            {
                DeviceName = virtualMachineInfo.NetworkName
            };

            // Picks the first device whose backing type is exactly the standard network backing.
            // Cards whose backing is another type, even a derived one, are not matched, and in
            // that case a new card is added instead.
            var nic = vm.Config.Hardware.Device.FirstOrDefault(d => d.Backing != null && d.Backing.GetType() == typeof (VirtualEthernetCardNetworkBackingInfo));
            var exists = (nic != null);

            if (exists)
            {
                // Changes only the local copy of the template's device, which is then sent as an
                // edit in the clone spec. The template itself on the server is not reconfigured.
                nic.Backing = vAdapter;
                nic.Connectable.StartConnected = true;
            }
            else
            {
                nic = new VirtualE1000e
                {
                    Backing = vAdapter,
                    Connectable = new VirtualDeviceConnectInfo {StartConnected = true}
                };
            }

            // Places the clone's files on the chosen datastore and runs it on the chosen host and
            // resource pool.
            var relocationInfo = new VirtualMachineRelocateSpec
            {
                Datastore = dataStore.MoRef,
                Host = host.MoRef,
                Pool = computeResource.ResourcePool
            };

            // Overrides CPU count and memory and applies the single network change. All other
            // hardware is copied from the template.
            var spec = new VirtualMachineCloneSpec
            {
                Config = new VirtualMachineConfigSpec
                {
                    NumCPUs = virtualMachineInfo.CpuNum,
                    MemoryMB = virtualMachineInfo.MemoryMb,
                    DeviceChange = new[] {new VirtualDeviceConfigSpec {Device = nic, Operation = exists ? VirtualDeviceConfigSpecOperation.edit : VirtualDeviceConfigSpecOperation.add}}
                },
                Location = relocationInfo
            };


            // The clone goes into the data center's VM folder under the requested name.
            var cloneTask = vm.CloneVM_Task(dataCenter.VmFolder, virtualMachineInfo.Name, spec);

            await WaitForTask(cloneTask, virtualMachineInfo.Name, $"Creating virtual machine \"{virtualMachineInfo.Name}\"", progress);
        }

        public async Task CreateVirtualMachineSnapshot(string vmName, string snapshotName, IProgress<IProgressInfo> progress)
        {
            // Snapshot with no description, no memory state and no guest quiescing. A missing VM
            // name fails on the null result before any task starts.
            var task = _client.FindEntityViewByName<global::VMware.Vim.VirtualMachine>(vmName).CreateSnapshot_Task(snapshotName, null, false, false);

            await WaitForTask(task, vmName, $"Creating \"{vmName}\" VM's snapshot \"{snapshotName}\"", progress);
        }

        /// <summary>
        /// The timeout is in seconds. The VM counts as booted once its guest tools report toolsOk,
        /// which needs running guest tools, not just power.
        /// </summary>
        public async Task WaitForVirtualMachineToBoot(string name, int timeout, IProgress<IProgressInfo> progress)
        {
            const VirtualMachineToolsStatus expectedStatus = VirtualMachineToolsStatus.toolsOk;
            const global::VMware.Vim.VirtualMachinePowerState expectedPowerState = global::VMware.Vim.VirtualMachinePowerState.poweredOn;
            const int pollingTime = 1000;

            var taskName = "Waiting for VM \"" + name + "\" to boot";

            progress.Report(new HypervisorProgressInfo {MachineName = name, Text = taskName});

            var virtualMachine = _client.FindEntityViewByName<global::VMware.Vim.VirtualMachine>(name);

            ThrowIfVirtualMachineDoesNotExist(virtualMachine, name);

            // A VM that is not powered on ends the wait at once. The failure is reported only
            // through progress, and the method returns normally without throwing.
            if (virtualMachine.Runtime.PowerState != expectedPowerState)
            {
                var details = "The specified VM \"" + name + "\" has to be in powered-on state";
                progress.Report(new HypervisorProgressInfo {MachineName = name, Text = taskName, Details = details, Failed = true});

                return;
            }

            var watch = new Stopwatch();
            watch.Start();

            // Refreshes the view, then checks elapsed time, then sleeps 1000 ms. With a timeout of
            // 300, about 300 polls run, and the last refresh can come just past 300 s.
            while (virtualMachine.Guest.ToolsStatus != expectedStatus)
            {
                virtualMachine.UpdateViewData();

                if (watch.Elapsed.TotalSeconds > timeout)
                {
                    break;
                }

                await Task.Delay(pollingTime);
            }

            watch.Stop();

            // Checks again after the loop because a break on timeout and a successful exit both
            // end up here. Only a status still short of toolsOk raises TimeoutException.
            if (virtualMachine.Guest.ToolsStatus != expectedStatus)
            {
                var details = "Waiting for the specified VM \"" + name + "\" to boot timed out";
                progress.Report(new HypervisorProgressInfo {MachineName = name, Text = taskName, Details = details, Failed = true});

                throw new TimeoutException("Waiting for the specified VM \"" + name + "\" to boot timed out");
            }

            progress.Report(new HypervisorProgressInfo {MachineName = name, Text = taskName, Progress = 100});
        }

        /// <summary>
        /// Same polling scheme as the boot wait, but it waits for poweredOff. There is no initial
        /// state check, so a VM that is already off returns on the first pass.
        /// </summary>
        private async Task WaitForVirtualMachineToShutDown(string name, int timeout, IProgress<IProgressInfo> progress)
        {
            const global::VMware.Vim.VirtualMachinePowerState expectedPowerState = global::VMware.Vim.VirtualMachinePowerState.poweredOff;
            const int pollingTime = 1000;

            var taskName = "Waiting for VM \"" + name + "\" to shut down";

            progress.Report(new HypervisorProgressInfo { MachineName = name, Text = taskName });

            var virtualMachine = _client.FindEntityViewByName<global::VMware.Vim.VirtualMachine>(name);

            ThrowIfVirtualMachineDoesNotExist(virtualMachine, name);

            var watch = new Stopwatch();
            watch.Start();

            while (virtualMachine.Runtime.PowerState != expectedPowerState)
            {
                virtualMachine.UpdateViewData();

                if (watch.Elapsed.TotalSeconds > timeout)
                {
                    break;
                }

                await Task.Delay(pollingTime);
            }

            watch.Stop();

            if (virtualMachine.Runtime.PowerState != expectedPowerState)
            {
                var details = "Waiting for the specified VM \"" + name + "\" to shut down timed out";
                progress.Report(new HypervisorProgressInfo { MachineName = name, Text = taskName, Details = details, Failed = true });

                throw new TimeoutException("Waiting for the specified VM \"" + name + "\" to shut down timed out");
            }

            progress.Report(new HypervisorProgressInfo { MachineName = name, Text = taskName, Progress = 100 });
        }

        public async Task ResetVirtualMachine(string name, IProgress<IProgressInfo> progress)
        {
            var vm = _client.FindEntityViewByName<global::VMware.Vim.VirtualMachine>(name);

            ThrowIfVirtualMachineDoesNotExist(vm, name);
            
            // Resets the VM through a server task and waits until that task finishes.
            var task = vm.ResetVM_Task();

            await WaitForTask(task, name, $"Resetting virtual machine \"{name}\"", progress);
        }

        public async Task StartVirtualMachine(string name, IProgress<IProgressInfo> progress)
        {
            var vm = _client.FindEntityViewByName<global::VMware.Vim.VirtualMachine>(name);

            ThrowIfVirtualMachineDoesNotExist(vm, name);

            // Null lets the server pick the host to power on the VM. The returned task is polled
            // to completion.
            var task = vm.PowerOnVM_Task(null);

            await WaitForTask(task, name, $"Starting virtual machine \"{name}\"", progress);
        }

        public async Task StopVirtualMachine(string name, bool force, IProgress<IProgressInfo> progress)
        {
            var vm = _client.FindEntityViewByName<global::VMware.Vim.VirtualMachine>(name);

            ThrowIfVirtualMachineDoesNotExist(vm, name);

            // Without force, a guest shutdown request is sent and the power state is polled for up
            // to 300 s. If the guest does not turn off in time, TimeoutException is raised and no
            // hard power-off follows.
            if (!force)
            {
                vm.ShutdownGuest();
                await WaitForVirtualMachineToShutDown(name, 300, progress);
                return;
            }

            // Forced stop is a hard power-off run as a server task.
            var task = vm.PowerOffVM_Task();

            await WaitForTask(task, name, $"Stopping virtual machine \"{name}\"", progress);
        }

        public async Task RestartVirtualMachine(string name, IProgress<IProgressInfo> progress)
        {
            var virtualMachine = _client.FindEntityViewByName<global::VMware.Vim.VirtualMachine>(name);

            ThrowIfVirtualMachineDoesNotExist(virtualMachine, name);

            // A full guest shutdown followed by a fresh power-on, each with a 300 s limit. The
            // boot wait then requires guest tools to report toolsOk, so the whole restart can take
            // up to about 600 s plus task time.
            virtualMachine.ShutdownGuest();
            await WaitForVirtualMachineToShutDown(name, 300, progress);
            await StartVirtualMachine(name, progress);
            await WaitForVirtualMachineToBoot(name, 300, progress);
        }

        public async Task DeleteVirtualMachine(string name, bool deletePermanently, IProgress<IProgressInfo> progress)
        {
            var taskName = $"Deleting virtual machine \"{name}\"";
            var virtualMachine = _client.FindEntityViewByName<global::VMware.Vim.VirtualMachine>(name);

            ThrowIfVirtualMachineDoesNotExist(virtualMachine, name);

            // Permanent deletion destroys the VM together with its files. Otherwise it is only
            // removed from the inventory and its files remain on the datastore.
            if (deletePermanently)
            {
                var task = virtualMachine.Destroy_Task();
                await WaitForTask(task, name, taskName, progress);
            }
            else
            {
                // UnregisterVM is a blocking call with no task to poll, so start and completion
                // are reported here by hand.
                progress.Report(new HypervisorProgressInfo {MachineName = name, Text = taskName});
                virtualMachine.UnregisterVM();
                progress.Report(new HypervisorProgressInfo {MachineName = name, Text = taskName, Progress = 100, Completed = true});
            }
        }

        public async Task DetachVirtualDisks(string virtualMachineName, IProgress<IProgressInfo> progress)
        {
            var virtualMachine = _client.FindEntityViewByName<global::VMware.Vim.VirtualMachine>(virtualMachineName);
            ThrowIfVirtualMachineDoesNotExist(virtualMachine, virtualMachineName);

            // Collects every disk device. When there are none, nothing is sent and no progress is
            // reported.
            var virtualDisks = virtualMachine.Config.Hardware.Device.OfType<VirtualDisk>().ToList();
            if (virtualDisks.Any())
            {
                // Removes each disk without a file operation, so the disks leave the VM's
                // configuration while their files stay on the datastore.
                var virtualMachineConfig = new VirtualMachineConfigSpec
                {
                    DeviceChange = virtualDisks.Select(
                            disk =>
                                new VirtualDeviceConfigSpec
                                {
                                    Device = disk,
                                    Operation = VirtualDeviceConfigSpecOperation.remove
                                }).ToArray()
                };

                var virtualMachineConfigTask = virtualMachine.ReconfigVM_Task(virtualMachineConfig);

                await WaitForTask(virtualMachineConfigTask, virtualMachineName, $"Detaching disk from \"{virtualMachineName}\"", progress);
            }
        }

        private async Task<DataStoreFile> GetVirtualMachineDiskPath(string vmName)
        {
            var virtualMachine = await Task.Run(() => _client.FindEntityViewByName<global::VMware.Vim.VirtualMachine>(vmName));

            // Takes the folder of the VM's configuration file by cutting at the last '/'. "[ds1]
            // vm1/vm1.vmx" becomes "[ds1] vm1". A path with no '/' makes Substring throw.
            var path = virtualMachine.Config.Files.VmPathName.Substring(0, virtualMachine.Config.Files.VmPathName.LastIndexOf('/'));
            // Picks the first descriptor .vmdk and skips "-flat.vmdk" data files. The check is
            // case-sensitive, and the result is null when no file qualifies.
            return
                (await FileManager.GetFiles(path, DataStoreFileTypeFilter.VmDisk))
                .FirstOrDefault(f => f.Name.EndsWith(".vmdk") && !f.Name.EndsWith("-flat.vmdk"));
        }
        
        public async Task<string> MoveVirtualDisk(string vmName, string dataStoreName, string destinationPath, IProgress<IProgressInfo> progress)
        {
            // Takes the first data center found under the root folder. Its reference is used as
            // both source and destination, so the move stays within that one data center.
            var dataCenter = _client.FindEntityViewEx<global::VMware.Vim.Datacenter>(_client.ServiceContent.RootFolder, null, new[] {"name", "datastore"});
            var virtualDiskManager = new VirtualDiskManager(_client, _client.ServiceContent.VirtualDiskManager);

            var virtualMachineDisk = await GetVirtualMachineDiskPath(vmName);
            // The new name is the VM name plus a local-time stamp with second resolution, so two
            // moves of the same VM within one second produce the same name.
            var movedVirtualDiskName = $"{vmName}-{GetTimestamp(DateTime.Now)}.vmdk";
            destinationPath = $"{destinationPath.TrimEnd('/')}/{movedVirtualDiskName}";

            // Force=true lets an existing file at the destination be overwritten.
            var task = virtualDiskManager.MoveVirtualDisk_Task(virtualMachineDisk.DataStorePath, dataCenter.MoRef, destinationPath, dataCenter.MoRef, true, null);
            await WaitForTask(task, string.Empty, $"Moving virtual disk {vmName}.vmdk", progress);

            return movedVirtualDiskName;
        }

        public async Task CopyVirtualDisk(VirtualMachineInfo virtualMachineInfo, string destinationPath, IProgress<IProgressInfo> progress)
        {
            var dataCenter = _client.FindEntityViewEx<global::VMware.Vim.Datacenter>(_client.ServiceContent.RootFolder, null, new[] {"name", "datastore"});
            var virtualDiskManager = new VirtualDiskManager(_client, _client.ServiceContent.VirtualDiskManager);
            // The source disk is looked for inside destinationPath, so the copy always lands in
            // the same folder as its source under a timestamped name.
            var sourcePath = $"{destinationPath.TrimEnd('/')}/{virtualMachineInfo.VirtualDiskName}";
            var copiedVirtualDiskName = $"{virtualMachineInfo.Name}-{GetTimestamp(DateTime.Now)}.vmdk";
            destinationPath = $"{destinationPath.TrimEnd('/')}/{copiedVirtualDiskName}";

            // Null leaves the copy's disk format to the server. Force=true lets an existing file
            // with the new name be replaced.
            var task = virtualDiskManager.CopyVirtualDisk_Task(sourcePath, dataCenter.MoRef, destinationPath, dataCenter.MoRef, null, true);

            await WaitForTask(task, string.Empty, $"Copying virtual disk {virtualMachineInfo.VirtualDiskName}", progress);

            // Update virtual disk name
            virtualMachineInfo.VirtualDiskName = copiedVirtualDiskName;
        }

        public async Task DeleteVirtualDisk(string virtualDiskPath)
        {
            var dataCenter = _client.FindEntityViewEx<global::VMware.Vim.Datacenter>(_client.ServiceContent.RootFolder, null, new[] {"name", "datastore"});
            var virtualDiskManager = new VirtualDiskManager(_client, _client.ServiceContent.VirtualDiskManager);

            // Deletes in the first data center found under the root folder. Progress goes to a
            // fresh Progress instance that nothing listens to, so this call reports no progress to
            // anyone.
            var task = await Task.Run(() => virtualDiskManager.DeleteVirtualDisk_Task(virtualDiskPath, dataCenter.MoRef));
            await WaitForTask(task, string.Empty, $"Deleting virtual disk {virtualDiskPath}", new Progress<IProgressInfo>());
        }

        public async Task<VirtualMachinePowerState> GetVirtualMachinePowerState(string name)
        {
            // Fetches only the power state. A missing VM leaves vm null, and reading it below
            // throws NullReferenceException rather than VirtualMachineNotFoundException.
            var vm = await Task.Run(() => _client.FindEntityViewByName<global::VMware.Vim.VirtualMachine>(name, new[] {"Name", "Runtime.PowerState"}));

            return ParseVirtualMachinePowerState(vm.Runtime.PowerState);
        }

        private VirtualMachinePowerState ParseVirtualMachinePowerState(global::VMware.Vim.VirtualMachinePowerState powerState)
        {
            switch (powerState)
            {
                case global::VMware.Vim.VirtualMachinePowerState.poweredOn:
                    return VirtualMachinePowerState.PoweredOn;
                case global::VMware.Vim.VirtualMachinePowerState.poweredOff:
                    return VirtualMachinePowerState.PoweredOff;
                case global::VMware.Vim.VirtualMachinePowerState.suspended:
                    return VirtualMachinePowerState.Suspended;
            }

            // Any server power state other than the three mapped ones becomes Unknown.
            return VirtualMachinePowerState.Unknown;
        }

        public async Task ConvertVirtualMachineToTemplate(string vmName)
        {
            // Fetches only Name before marking it as a template. MarkAsTemplate is a blocking
            // call, with no task polled and no progress reported.
            var vm = await Task.Run(() => _client.FindEntityViewByName<global::VMware.Vim.VirtualMachine>(vmName, new[] {"Name"}));
            vm.MarkAsTemplate();
        }

        public static string GetTimestamp(DateTime value)
        {
            // 24-hour time, fourteen digits, in the zone of the value given. Callers pass local
            // time.
            return value.ToString("yyyyMMddHHmmss");
        }

        private async Task WaitForTask(ManagedObjectReference taskRef, string machineName, string taskName, IProgress<IProgressInfo> progress)
        {
            // Wraps the task reference in a view and reads its state once before the loop. A task
            // that has already finished reports once and returns without any delay.
            var task = new global::VMware.Vim.Task(_client, taskRef);
            task.UpdateViewData();

            task.SendProgress(progress, machineName, taskName);

            // Polls once a second while the task is queued or running. Any other state ends the
            // wait, success or error alike, and this method itself throws nothing for an error
            // state.
            while (task.Info.State == TaskInfoState.queued || task.Info.State == TaskInfoState.running)
            {
                await Task.Delay(1000);

                task.UpdateViewData();
                task.SendProgress(progress, machineName, taskName);
            }
        }

        private static void ThrowIfVirtualMachineDoesNotExist(global::VMware.Vim.VirtualMachine virtualMachine, string name)
        {
            if (null == virtualMachine)
            {
                // The message comes from a resource format string with the VM name inserted.
                throw new VirtualMachineNotFoundException(name, string.Format(ExceptionMessages.VmWareVimClient_VirtualMachineNotFoundException, name));
            }
        }

        public void Dispose()
        {
            try
            {
                // Ends the server session. Any failure is written to the console and swallowed, so
                // Dispose never throws from here.
                _client?.Disconnect();
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
            }
        }
    }
}
