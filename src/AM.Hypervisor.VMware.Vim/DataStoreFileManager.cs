/*
 * Lists the contents of vSphere datastores through the VimClient it is given. GetFiles parses a
 * datastore path string and looks up the named datastore. It then has GetAllFiles run a
 * HostDatastoreBrowser search built from GetFileQuery, and maps each result to a DataStoreFile
 * sorted by name. GetDirectories is GetFiles limited to folders, and GetRoots turns each datastore
 * found into a top-level entry. The datastore searches run under Task.Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AM.Hypervisor.VMware.Vim.Utilities;

namespace AM.Hypervisor.VMware.Vim
{
    public class DataStoreFileManager
    {
        private readonly global::VMware.Vim.VimClient _client;

        public DataStoreFileManager(global::VMware.Vim.VimClient client)
        {
            _client = client;
        }

        public Task<IEnumerable<AutomationMachine.Hypervisor.Entities.DataStoreFile>> GetDirectories(string dataStorePath)
        {
            return GetFiles(dataStorePath, AutomationMachine.Hypervisor.Entities.DataStoreFileTypeFilter.Folder);
        }

        public async Task<IEnumerable<AutomationMachine.Hypervisor.Entities.DataStoreFile>> GetFiles(string dataStorePath, AutomationMachine.Hypervisor.Entities.DataStoreFileTypeFilter fileType)
        {
            var path = new AutomationMachine.Hypervisor.Entities.DataStorePath(dataStorePath);
            // If this yields null, GetAllFiles returns no entries, so the mapping lambda that
            // reads dataStore.Name never runs and the result is empty.
            var dataStore = _client.FindEntityViewByName<global::VMware.Vim.Datastore>(path.DataStore);
            return (await GetAllFiles(path, dataStore, fileType))
                .Select(f => new AutomationMachine.Hypervisor.Entities.DataStoreFile
                {
                    Name = f.Path,
                    DataStorePath = string.IsNullOrEmpty(path.RelativePath)
                        ? AutomationMachine.Hypervisor.Entities.DataStorePath.Combine(dataStore.Name, f.Path)
                        : AutomationMachine.Hypervisor.Entities.DataStorePath.Combine(dataStore.Name, path.RelativePath, f.Path),
                    FileType = f is global::VMware.Vim.FolderFileInfo ? AutomationMachine.Hypervisor.Entities.DataStoreFileType.Folder : AutomationMachine.Hypervisor.Entities.DataStoreFileType.File
                })
                .OrderBy(f => f.Name);
        }

        public async Task<global::VMware.Vim.FileInfo[]> GetAllFiles(AutomationMachine.Hypervisor.Entities.DataStorePath path, global::VMware.Vim.Datastore dataStore, 
            AutomationMachine.Hypervisor.Entities.DataStoreFileTypeFilter fileType)
        {
            if (dataStore == null)
            {
                return new global::VMware.Vim.FileInfo[0];
            }

            // The browser view is fetched from the datastore's Browser reference and does the
            // actual search.
            var browser = (global::VMware.Vim.HostDatastoreBrowser)_client.GetView(dataStore.Browser, null);
            var searchSpec = new global::VMware.Vim.HostDatastoreBrowserSearchSpec
            {
                Query = GetFileQuery(fileType),
                SearchCaseInsensitive = true
            };

            // The search root uses the "[datastore] relative/path" form; when the server returns
            // no File array, an empty array is returned instead of null.
            return (await Task.Run(() => browser.SearchDatastore("[" + dataStore.Name + "] " + path.RelativePath, searchSpec))).File ?? new global::VMware.Vim.FileInfo[0];
        }

        public async Task<IEnumerable<AutomationMachine.Hypervisor.Entities.DataStoreFile>> GetRoots()
        {
            // Each datastore becomes a root whose path is just its bracketed name, for example
            // "[ds1]" for a datastore named ds1.
            return await Task.Run(() => _client.FindEntityViewsEx<global::VMware.Vim.Datastore>()
                .Select(d => new AutomationMachine.Hypervisor.Entities.DataStoreFile
                {
                    Name = d.Name,
                    DataStorePath = "[" + d.Name + "]",
                    FileType = AutomationMachine.Hypervisor.Entities.DataStoreFileType.DataStore
                }));
        }

        private global::VMware.Vim.FileQuery[] GetFileQuery(AutomationMachine.Hypervisor.Entities.DataStoreFileTypeFilter fileType)
        {
            switch (fileType)
            {
                case AutomationMachine.Hypervisor.Entities.DataStoreFileTypeFilter.All:
                    // Both a folder query and a plain file query are sent so that one search
                    // returns folders and files together.
                    return new global::VMware.Vim.FileQuery[]
                    {
                        new global::VMware.Vim.FolderFileQuery(),
                        new global::VMware.Vim.FileQuery()
                    };
                case AutomationMachine.Hypervisor.Entities.DataStoreFileTypeFilter.Folder:
                    return new global::VMware.Vim.FileQuery[] { new global::VMware.Vim.FolderFileQuery() };
                case AutomationMachine.Hypervisor.Entities.DataStoreFileTypeFilter.File:
                    return new global::VMware.Vim.FileQuery[] { new global::VMware.Vim.FileQuery() };
                case AutomationMachine.Hypervisor.Entities.DataStoreFileTypeFilter.VmDisk:
                    return new global::VMware.Vim.FileQuery[] { new global::VMware.Vim.VmDiskFileQuery() };
                default:
                    // An unrecognised filter value throws rather than starting a search with no
                    // query.
                    throw new ArgumentOutOfRangeException(nameof(fileType), fileType, null);
            }
        }
    }
}
