/*
 * Builds the server state first, because every later lookup through the client reads it. Then it
 * uses the one VirtualMachineInfo's name as the handle for each lifecycle call, awaiting each call
 * before the next. Progress from each operation goes to ConsoleProgress, and PrintVirtualMachine
 * re-reads the machine after creation, boot and stop.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AM.Hypervisor.VMware.Vim.Utilities;
using AutomationMachine.Data.Threading;
using AutomationMachine.Hypervisor.Entities;
using VCenterServer = VMware.Vim.VCenterServer;

namespace AM.Hypervisor.VMware.Vim.Example
{
    /// <summary>
    /// Plays Automation Machine's part: seeds the in-memory vCenter of stubs/VMware.Vim, connects the plug-in to it
    /// and drives a virtual machine's life through IAMHypervisor.
    /// </summary>
    public static class Program
    {
        public static async Task Main()
        {
            // The host name in this URL, the user and the password must match ConnectionInfo
            // below, because the in-memory server is looked up by host name and checks both
            // credentials at login.
            var server = new VCenterServer("https://vcenter.example", "administrator", "secret");
            var dataCenter = server.AddDatacenter("Datacenter");
            var host = server.AddHost("esx01.example", server.AddCluster("Cluster", dataCenter));
            server.AddDatastore("datastore1", dataCenter);
            server.AddNetwork("VM Network", dataCenter);
            // The final true makes this VM a template, so details.Templates below has an entry to
            // build from.
            server.AddVirtualMachine("Windows2019", host, "datastore1", "VM Network", 2, 4096, true);

            var connectionInfo = new ConnectionInfo { Server = "https://vcenter.example", User = "administrator", Password = "secret" };
            // The client is disposed when this block ends, after the deletion and the final count.
            using (var client = connectionInfo.NewVimClient())
            {
                IAMHypervisor hypervisor = client;
                var progress = new ConsoleProgress();
                Console.WriteLine($"Connected to {hypervisor.ServerRootUrl}, server {hypervisor.ServerId}");

                // Only the host, datastore, network and template lists of the result are used, and
                // the empty path is passed as is.
                var details = await hypervisor.GetVirtualMachineDetails(string.Empty);
                Console.WriteLine("Datacenters: " + string.Join(", ", (await hypervisor.GetDataCenters()).Select(d => d.Name)));
                Console.WriteLine("Clusters: " + string.Join(", ", (await hypervisor.GetClusters()).Select(c => c.Name)));
                Console.WriteLine("Hosts: " + string.Join(", ", details.Hosts.Select(h => h.Name)));
                Console.WriteLine("Datastores: " + string.Join(", ", details.DataStores.Select(d => d.Name)));
                Console.WriteLine("Networks: " + string.Join(", ", details.Networks.Select(n => n.Name)));
                Console.WriteLine("Templates: " + string.Join(", ", details.Templates.Select(t => t.Name)));

                // Each [0] throws if its list is empty; the seeding above supplies one host,
                // datastore, network and template.
                var info = new VirtualMachineInfo
                {
                    Name = "vm01",
                    CpuNum = 4,
                    MemoryMb = 8192,
                    Template = details.Templates[0],
                    Host = details.Hosts[0].Name,
                    DataStoreName = details.DataStores[0].Name,
                    NetworkName = details.Networks[0].Name
                };
                await hypervisor.CreateVirtualMachineFromTemplate(info, progress);
                await PrintVirtualMachine(hypervisor, info.Name);

                await hypervisor.StartVirtualMachine(info.Name, progress);
                await hypervisor.WaitForVirtualMachineToBoot(info.Name, 60, progress);
                await PrintVirtualMachine(hypervisor, info.Name);

                await hypervisor.CreateVirtualMachineSnapshot(info.Name, "Before update", progress);
                await hypervisor.StopVirtualMachine(info.Name, true, progress);
                await PrintVirtualMachine(hypervisor, info.Name);

                await hypervisor.DeleteVirtualMachine(info.Name, true, progress);
                Console.WriteLine("Virtual machines left: " + (await hypervisor.GetVirtualMachines()).Count);
            }
        }

        private static async Task PrintVirtualMachine(IAMHypervisor hypervisor, string name)
        {
            var vm = await hypervisor.GetVirtualMachine(name, true);
            Console.WriteLine($"{vm.Name} ({vm.Id}): {vm.CpuCount} CPU, {vm.Memory} MB, {vm.PowerState}");
        }

        private class ConsoleProgress : IProgress<IProgressInfo>
        {
            public void Report(IProgressInfo value)
            {
                // Failed takes precedence over Completed, and otherwise the percentage shows:
                // Progress 40 with neither flag prints "[40%]".
                var state = value.Failed ? "failed" : value.Completed ? "done" : value.Progress + "%";
                // TrimEnd drops the trailing space left when Details is null or empty.
                Console.WriteLine($"  [{state}] {value.Text} {value.Details}".TrimEnd());
            }
        }
    }
}
