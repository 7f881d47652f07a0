/*
 * Defines the contract a hypervisor plug-in offers: connecting, looking up machines and the
 * infrastructure to place them on, and machine and disk lifecycle operations. Apart from the two
 * properties, two Connect overloads, GetCreateFromOptions and GetGuestOperatingSystems, every
 * member returns a Task. Every operation that changes a machine or disk takes an
 * IProgress<IProgressInfo> for reports, except DeleteVirtualDisk and
 * ConvertVirtualMachineToTemplate.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AutomationMachine.Data.Threading;

namespace AutomationMachine.Hypervisor.Entities
{
    /// <summary>
    /// The operations Automation Machine calls on a hypervisor plug-in.
    /// </summary>
    public interface IAMHypervisor
    {
        string ServerId { get; }
        string ServerRootUrl { get; }
        /// <summary>
        /// The three Connect overloads differ in certificate handling and progress, and only the
        /// one taking progress is asynchronous.
        /// </summary>
        void Connect(Uri serverUri, string user, string password);
        void Connect(Uri serverUri, string user, string password, bool ignoreCertificateErrors);
        Task Connect(Uri serverUri, string user, string password, IProgress<IProgressInfo> progress);
        Task<List<VirtualMachine>> GetVirtualMachines();
        Task<VirtualMachine> GetVirtualMachine(string name);
        Task<VirtualMachine> GetVirtualMachine(string name, bool throwIfVmDoesNotExist);
        Task<VirtualMachinePowerState> GetVirtualMachinePowerState(string name);
        /// <summary>
        /// Its result type holds the same six kinds of list that GetHosts, GetDataStores,
        /// GetNetworks, GetTemplates, GetCreateFromOptions and GetGuestOperatingSystems return one
        /// at a time.
        /// </summary>
        Task<VirtualMachineDetails> GetVirtualMachineDetails(string dataStorePath);
        Task<List<Host>> GetHosts();
        Task<List<DataStore>> GetDataStores();
        Task<List<NetworkInfo>> GetNetworks();
        Task<List<VirtualMachineTemplate>> GetTemplates();
        Task<List<DataCenter>> GetDataCenters();
        Task<List<Cluster>> GetClusters();
        /// <summary>
        /// These two are synchronous, unlike the other list queries.
        /// </summary>
        List<CreateFromOption> GetCreateFromOptions();
        List<GuestOperatingSystem> GetGuestOperatingSystems();
        Task<List<VirtualDiskInfo>> GetVirtualDisks(string dataStorePath);
        Task CreateVirtualMachine(VirtualMachineInfo virtualMachineInfo, string imageLocation, IProgress<IProgressInfo> progress);
        Task CreateVirtualMachineFromTemplate(VirtualMachineInfo virtualMachineInfo, IProgress<IProgressInfo> progress);
        Task CreateVirtualMachineSnapshot(string vmName, string snapshotName, IProgress<IProgressInfo> progress);
        Task StartVirtualMachine(string name, IProgress<IProgressInfo> progress);
        Task StopVirtualMachine(string name, bool force, IProgress<IProgressInfo> progress);
        Task ResetVirtualMachine(string name, IProgress<IProgressInfo> progress);
        Task RestartVirtualMachine(string name, IProgress<IProgressInfo> progress);
        /// <summary>
        /// This interface does not fix the unit of timeout; Program passes 60.
        /// </summary>
        Task WaitForVirtualMachineToBoot(string name, int timeout, IProgress<IProgressInfo> progress);
        Task DeleteVirtualMachine(string name, bool deletePermanently, IProgress<IProgressInfo> progress);
        Task DetachVirtualDisks(string virtualMachineName, IProgress<IProgressInfo> progress);
        Task<string> MoveVirtualDisk(string vmName, string dataStoreName, string destinationPath, IProgress<IProgressInfo> progress);
        Task CopyVirtualDisk(VirtualMachineInfo virtualMachineInfo, string destinationPath, IProgress<IProgressInfo> progress);
        Task DeleteVirtualDisk(string virtualDiskPath);
        Task ConvertVirtualMachineToTemplate(string vmName);
    }
}
