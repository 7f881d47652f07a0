/*
 * Exercises VmWareVimClient end to end against a seeded vCenter. xUnit builds a new instance for
 * every test, so the constructor reseeds the server and reconnects each time, and no state carries
 * over between tests. Tests read results back through the same client, such as listings and file
 * browsing, rather than through the server. Progress is captured in ProgressLog so that tests can
 * assert on report text and on the completed and failed flags. Some flows need a set order, such
 * as CopyVirtualDisk before CreateVirtualMachine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AM.Hypervisor.VMware.Vim.Utilities;
using AutomationMachine.Data.Threading;
using AutomationMachine.Hypervisor.Entities;
using Xunit;
using VCenterServer = VMware.Vim.VCenterServer;

namespace AM.Hypervisor.VMware.Vim.Tests
{
    /// <summary>
    /// Each test seeds its own in-memory vCenter and drives it through the plug-in, as Automation Machine does.
    /// </summary>
    public class VmWareVimClientTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID in the host name keeps every test instance's server address distinct, so
        /// the client connects to this instance's seeded server.
        /// </summary>
        private readonly string _url = "https://vcenter-" + Guid.NewGuid().ToString("N") + ".test";
        private readonly VCenterServer _server;
        private readonly VmWareVimClient _client;
        /// <summary>
        /// Shared by every client call within one test, so Single and Last in the asserts cover all
        /// reports made so far in that test.
        /// </summary>
        private readonly ProgressLog _progress = new ProgressLog();

        public VmWareVimClientTests()
        {
            _server = new VCenterServer(_url, "admin", "secret");
            // The seed holds one data center, containing one cluster with host esx1, data store
            // ds1, network lan, template tpl (2 CPUs, 2048) and powered-off vm1 (1 CPU, 1024).
            var dataCenter = _server.AddDatacenter("dc1");
            var host = _server.AddHost("esx1", _server.AddCluster("cluster1", dataCenter));
            // The browsing tests rely on these paths: base.vmdk has a -flat companion, and
            // old.vmdk sits one folder deeper under disks/old.
            _server.AddDatastore("ds1", dataCenter, "iso/setup.iso", "disks/base.vmdk", "disks/base-flat.vmdk", "disks/old/old.vmdk");
            _server.AddNetwork("lan", dataCenter);
            // The final flag marks tpl as a template, so GetVirtualMachines lists only vm1 and
            // GetTemplates only tpl.
            _server.AddVirtualMachine("tpl", host, "ds1", "lan", 2, 2048, true);
            _server.AddVirtualMachine("vm1", host, "ds1", "lan", 1, 1024, false);
            // Connects with the same URL and credentials used to seed the server. A wrong password
            // or an unknown address throws HypervisorConnectionException instead.
            _client = new ConnectionInfo { Server = _url, User = "admin", Password = "secret" }.NewVimClient();
        }

        public void Dispose()
        {
            // Disconnects the shared client; the connect test below shows that ServerId reads null
            // after Dispose.
            _client.Dispose();
        }

        [Fact]
        public async Task ConnectsToTheServerAndDisconnects()
        {
            // ServerId is the server's instance UUID, and ServerRootUrl echoes the URL string as
            // given.
            Assert.Equal(_server.ServiceContent.About.InstanceUuid, _client.ServerId);
            Assert.Equal(_url, _client.ServerRootUrl);

            var client = new VmWareVimClient();
            await client.Connect(new Uri(_url), "admin", "secret", _progress);
            // Connect sends exactly one report, and its text uses the Uri form of the address,
            // which adds a trailing slash to a bare host.
            Assert.Equal("Connecting to " + new Uri(_url), _progress.Reports.Single().Text);
            client.Dispose();
            Assert.Null(client.ServerId);
        }

        [Fact]
        public void ConnectRefusesAWrongPasswordAndAnUnknownServer()
        {
            var wrongPassword = new ConnectionInfo { Server = _url, User = "admin", Password = "wrong" };
            var unknownServer = new ConnectionInfo { Server = "https://unknown.test", User = "admin", Password = "secret" };

            // The wrong-password case is matched on the server's wording, and the unknown-server
            // case on the host name appearing in the message.
            Assert.Contains("incorrect user name or password", Assert.Throws<HypervisorConnectionException>(() => wrongPassword.NewVimClient()).Message);
            Assert.Contains("unknown.test", Assert.Throws<HypervisorConnectionException>(() => unknownServer.NewVimClient()).Message);
        }

        [Fact]
        public async Task ListsVirtualMachinesButNotTemplates()
        {
            // Single holds because tpl is filtered out as a template, which leaves only vm1.
            var vm = (await _client.GetVirtualMachines()).Single();

            Assert.Equal(("vm1", 1, 1024, VirtualMachinePowerState.PoweredOff), (vm.Name, vm.CpuCount, vm.Memory, vm.PowerState));
            Assert.Equal(vm.Id, (await _client.GetVirtualMachine("vm1")).Id);
            Assert.Equal(VirtualMachinePowerState.PoweredOff, await _client.GetVirtualMachinePowerState("vm1"));
        }

        [Fact]
        public async Task AMissingVirtualMachineIsNullOrThrowsTheResourceMessage()
        {
            // Without the flag a missing name yields null; passing true raises
            // VirtualMachineNotFoundException with the name quoted in the message.
            Assert.Null(await _client.GetVirtualMachine("missing"));

            var exception = await Assert.ThrowsAsync<VirtualMachineNotFoundException>(() => _client.GetVirtualMachine("missing", true));
            Assert.Equal("Virtual machine \"missing\" was not found.", exception.Message);
        }

        [Fact]
        public async Task ListsTheInventoryForANewVirtualMachine()
        {
            // An empty string is enough to get the inventory, and each list holds the one seeded
            // item.
            var details = await _client.GetVirtualMachineDetails(string.Empty);

            Assert.Equal("esx1", details.Hosts.Single().Name);
            // Ids come from ManagedObjectReference.ToString, which joins Type, a dash and Value,
            // giving for example "HostSystem-host-…".
            Assert.StartsWith("HostSystem-host-", details.Hosts.Single().Id);
            Assert.Equal("ds1", details.DataStores.Single().Name);
            Assert.Equal("lan", details.Networks.Single().Name);
            Assert.Equal("tpl", details.Templates.Single().Name);
            // Both creation routes are offered, template first and virtual disk second.
            Assert.Equal(new[] { CreateFromOption.Template, CreateFromOption.VirtualDisk }, details.CreateFromOptions);
            Assert.NotEmpty(details.GuestOperatingSystems);
            Assert.Equal("dc1", (await _client.GetDataCenters()).Single().Name);
            Assert.Equal("cluster1", (await _client.GetClusters()).Single().Name);
        }

        [Fact]
        public async Task BrowsesDataStores()
        {
            var root = (await _client.FileManager.GetRoots()).Single();
            // The only root is the data store itself, with the bare bracketed name as its path.
            Assert.Equal(("ds1", "[ds1]", DataStoreFileType.DataStore), (root.Name, root.DataStorePath, root.FileType));
            // Besides the folders seeded from file paths, each machine (tpl and vm1) has a folder
            // of its own, and the names come back in name order here.
            Assert.Equal(new[] { "disks", "iso", "tpl", "vm1" }, (await _client.FileManager.GetDirectories(root.DataStorePath)).Select(f => f.Name));

            var files = await _client.FileManager.GetFiles("[ds1] disks", DataStoreFileTypeFilter.All);
            // With the All filter, both files and the subfolder old are listed by their full
            // paths, and the folder comes last.
            Assert.Equal(new[] { "[ds1] disks/base-flat.vmdk", "[ds1] disks/base.vmdk", "[ds1] disks/old" }, files.Select(f => f.DataStorePath));
            Assert.Equal(DataStoreFileType.Folder, files.Last().FileType);
        }

        [Theory]
        [InlineData(DataStoreFileTypeFilter.Folder, "old")]
        [InlineData(DataStoreFileTypeFilter.File, "base-flat.vmdk base.vmdk")]
        [InlineData(DataStoreFileTypeFilter.VmDisk, "base.vmdk")]
        public async Task FiltersDataStoreFilesByType(DataStoreFileTypeFilter filter, string expected)
        {
            // Folder keeps only old, File keeps both vmdk files, and VmDisk keeps base.vmdk but
            // drops its -flat companion.
            var files = await _client.FileManager.GetFiles("[ds1] disks", filter);

            Assert.Equal(expected, string.Join(" ", files.Select(f => f.Name)));
        }

        [Fact]
        public async Task FindsVirtualDisksInSubFolders()
        {
            // The search goes into subfolders, so old.vmdk one level down is found, while
            // base-flat.vmdk is not counted as a disk.
            var disks = await _client.GetVirtualDisks("[ds1] disks");

            Assert.Equal(new[] { "[ds1] disks/base.vmdk", "[ds1] disks/old/old.vmdk" }, disks.Select(d => d.FullName).OrderBy(n => n));
            // Searching from the store root finds 4 disks, two more than under disks.
            Assert.Equal(4, (await _client.GetVirtualDisks("[ds1]")).Count);
        }

        [Fact]
        public async Task GetVirtualDisksRejectsAMalformedPathAndAnUnknownDataStore()
        {
            // The missing brackets fail during parsing with ArgumentException. A well-formed path
            // naming an unknown store throws exactly Exception, with the store name in the
            // message.
            await Assert.ThrowsAsync<ArgumentException>(() => _client.GetVirtualDisks("ds1 disks"));
            var exception = await Assert.ThrowsAsync<Exception>(() => _client.GetVirtualDisks("[nowhere] disks"));
            Assert.Contains("nowhere", exception.Message);
        }

        [Fact]
        public async Task CreatesAVirtualMachineFromACopiedVirtualDisk()
        {
            var info = NewVirtualMachineInfo("vm2");
            info.VirtualDiskName = "base.vmdk";

            // This must run first: it copies base.vmdk and rewrites info.VirtualDiskName to the
            // copy's name, which CreateVirtualMachine then attaches.
            await _client.CopyVirtualDisk(info, "[ds1] disks", _progress);
            await _client.CreateVirtualMachine(info, "[ds1] disks", _progress);

            // The copy is named after the machine, followed by a dash and 14 digits.
            Assert.Matches(@"^vm2-\d{14}\.vmdk$", info.VirtualDiskName);
            Assert.Contains(info.VirtualDiskName, (await _client.FileManager.GetFiles("[ds1] disks", DataStoreFileTypeFilter.VmDisk)).Select(f => f.Name));
            var vm = await _client.GetVirtualMachine("vm2", true);
            // CPU and memory come from the info (4 and 4096), not from anything on the copied
            // disk.
            Assert.Equal((4, 4096), (vm.CpuCount, vm.Memory));
            Assert.True(_progress.Reports.Last().Completed);
        }

        [Fact]
        public async Task CreatesAVirtualMachineFromATemplate()
        {
            // Clones tpl, yet the new machine takes the info's 4 CPUs and 4096 rather than the
            // template's 2 and 2048, and gets its own vm3 folder holding vm3.vmdk.
            await _client.CreateVirtualMachineFromTemplate(NewVirtualMachineInfo("vm3"), _progress);

            var vm = (await _client.GetVirtualMachines()).Single(v => v.Name == "vm3");
            Assert.Equal((4, 4096), (vm.CpuCount, vm.Memory));
            Assert.Equal("vm3.vmdk", (await _client.FileManager.GetFiles("[ds1] vm3", DataStoreFileTypeFilter.VmDisk)).Single().Name);
            // Only one report is marked completed, and it carries the creation text.
            Assert.Equal("Creating virtual machine \"vm3\"", _progress.Reports.Single(r => r.Completed).Text);
        }

        [Fact]
        public async Task StartsResetsRestartsAndStopsAVirtualMachine()
        {
            await _client.StartVirtualMachine("vm1", _progress);
            // The wait reaching 100 shows that boot was detected once vm1 was started.
            await _client.WaitForVirtualMachineToBoot("vm1", 30, _progress);
            Assert.Equal(100, _progress.Reports.Last().Progress);
            await _client.ResetVirtualMachine("vm1", _progress);
            await _client.RestartVirtualMachine("vm1", _progress);
            Assert.Equal(VirtualMachinePowerState.PoweredOn, await _client.GetVirtualMachinePowerState("vm1"));

            // With false on a running machine, the last report is the shutdown wait. With true on
            // a powered-off machine, the server task fails, as a later test shows.
            await _client.StopVirtualMachine("vm1", false, _progress);

            Assert.Equal(VirtualMachinePowerState.PoweredOff, await _client.GetVirtualMachinePowerState("vm1"));
            Assert.Equal("Waiting for VM \"vm1\" to shut down", _progress.Reports.Last().Text);
            Assert.DoesNotContain(_progress.Reports, r => r.Failed);
        }

        [Fact]
        public async Task WaitingForAPoweredOffVirtualMachineToBootReportsFailure()
        {
            // vm1 is powered off in the seed, so the wait reports failure through progress rather
            // than throwing.
            await _client.WaitForVirtualMachineToBoot("vm1", 30, _progress);

            Assert.True(_progress.Reports.Last().Failed);
            Assert.Contains("powered-on", _progress.Reports.Last().Details);
        }

        [Fact]
        public async Task ATaskThatFailsOnTheServerReportsItsMessageAndThrows()
        {
            // The stop task fails on the server. The single report carries the server's message,
            // and the thrown Exception prefixes that message with "Operation failed. ".
            var exception = await Assert.ThrowsAsync<Exception>(() => _client.StopVirtualMachine("vm1", true, _progress));

            var report = _progress.Reports.Single();
            Assert.True(report.Failed);
            Assert.Equal("The attempted operation cannot be performed in the current state (poweredOff).", report.Details);
            Assert.Equal("Operation failed. " + report.Details, exception.Message);
        }

        [Fact]
        public async Task TakesASnapshot()
        {
            await _client.CreateVirtualMachineSnapshot("vm1", "before update", _progress);

            // The snapshot file lands in the machine's folder as the machine name, "-Snapshot" and
            // a number, the first being 1.
            Assert.Contains("vm1-Snapshot1.vmsn", (await _client.FileManager.GetFiles("[ds1] vm1", DataStoreFileTypeFilter.File)).Select(f => f.Name));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task DeletesAVirtualMachineWithOrWithoutItsFiles(bool deletePermanently)
        {
            // In both cases the machine leaves the inventory, but only true also empties its
            // folder on the data store.
            await _client.DeleteVirtualMachine("vm1", deletePermanently, _progress);

            Assert.Null(await _client.GetVirtualMachine("vm1"));
            Assert.Equal(deletePermanently, !(await _client.FileManager.GetFiles("[ds1] vm1", DataStoreFileTypeFilter.All)).Any());
        }

        [Fact]
        public async Task DetachesTheVirtualDisks()
        {
            await _client.DetachVirtualDisks("vm1", _progress);
            // The second call finds nothing left to detach and adds no report, so one completed
            // report remains.
            await _client.DetachVirtualDisks("vm1", _progress);

            Assert.True(_progress.Reports.Single().Completed);
        }

        [Fact]
        public async Task MovesAndDeletesVirtualDisks()
        {
            // Returns the new file name. The descriptor and its -flat file both move into archive,
            // listed flat first, and the trailing slash in the target is accepted.
            var name = await _client.MoveVirtualDisk("vm1", "ds1", "[ds1] archive/", _progress);

            Assert.Equal(new[] { name.Replace(".vmdk", "-flat.vmdk"), name }, (await _client.FileManager.GetFiles("[ds1] archive", DataStoreFileTypeFilter.File)).Select(f => f.Name));
            Assert.Empty(await _client.FileManager.GetFiles("[ds1] vm1", DataStoreFileTypeFilter.VmDisk));

            // Deletes the descriptor together with its -flat file. Deleting the same path again
            // throws exactly Exception.
            await _client.DeleteVirtualDisk("[ds1] archive/" + name);

            Assert.Empty(await _client.FileManager.GetFiles("[ds1] archive", DataStoreFileTypeFilter.All));
            await Assert.ThrowsAsync<Exception>(() => _client.DeleteVirtualDisk("[ds1] archive/" + name));
        }

        [Fact]
        public async Task ConvertsAVirtualMachineToATemplate()
        {
            // Afterwards vm1 is listed among the templates and no longer among the machines.
            await _client.ConvertVirtualMachineToTemplate("vm1");

            Assert.Equal(new[] { "tpl", "vm1" }, (await _client.GetTemplates()).Select(t => t.Name));
            Assert.Empty(await _client.GetVirtualMachines());
        }

        private static VirtualMachineInfo NewVirtualMachineInfo(string name)
        {
            // The 4 CPUs and 4096 differ from the template's 2 and 2048, so the tests can tell
            // that the info was applied. The host, store and network names match the seed.
            return new VirtualMachineInfo
            {
                Name = name,
                CpuNum = 4,
                MemoryMb = 4096,
                Host = "esx1",
                DataStoreName = "ds1",
                NetworkName = "lan",
                Template = new VirtualMachineTemplate { Name = "tpl" }
            };
        }

        /// <summary>
        /// Keeps reports in arrival order, so Last and Single in the asserts mean the latest report
        /// or the only one.
        /// </summary>
        private class ProgressLog : IProgress<IProgressInfo>
        {
            public List<IProgressInfo> Reports { get; } = new List<IProgressInfo>();

            public void Report(IProgressInfo value)
            {
                Reports.Add(value);
            }
        }
    }
}
