// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace VMware.Vim
{
    public class HostDatastoreBrowser : ViewBase
    {
        public HostDatastoreBrowser(VimClient client, ManagedObjectReference moRef)
            : base(client, moRef)
        {
        }

        /// <summary>
        /// Only Query and SearchCaseInsensitive are read; MatchPattern and Details, which the SDK's
        /// browser applies, have no effect here.
        /// </summary>
        public HostDatastoreBrowserSearchResults SearchDatastore(string datastorePath, HostDatastoreBrowserSearchSpec searchSpec)
        {
            // Unlike the SDK, this stub does not reject a malformed path; it runs a search under
            // "[] " instead.
            var match = Regex.Match(datastorePath, @"^\[(.+?)\]\s*(.*)$");
            var folder = match.Groups[2].Value.Trim().Trim('/');
            var folderPath = "[" + match.Groups[1].Value + "] " + (folder.Length == 0 ? string.Empty : folder + "/");
            var comparison = searchSpec.SearchCaseInsensitive == true ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            var entries = Server.Files.Where(f => f.StartsWith(folderPath, comparison)).Select(f => f.Substring(folderPath.Length)).ToList();
            var files = entries.Where(e => !e.Contains("/")).ToList();

            var found = new List<FileInfo>();
            foreach (var query in searchSpec.Query)
            {
                if (query is FolderFileQuery)
                {
                    found.AddRange(entries.Except(files).Select(e => e.Substring(0, e.IndexOf('/'))).Distinct().Select(e => new FolderFileInfo { Path = e }));
                }
                else
                {
                    found.AddRange(files.Where(f => !(query is VmDiskFileQuery) || f.EndsWith(".vmdk") && !f.EndsWith("-flat.vmdk"))
                        .Select(f => new FileInfo { Path = f }));
                }
            }

            return new HostDatastoreBrowserSearchResults { FolderPath = folderPath, File = found.ToArray() };
        }

        public HostDatastoreBrowserSearchResults[] SearchDatastoreSubFolders(string datastorePath, HostDatastoreBrowserSearchSpec searchSpec)
        {
            var results = new List<HostDatastoreBrowserSearchResults> { SearchDatastore(datastorePath, searchSpec) };
            var folders = SearchDatastore(datastorePath, new HostDatastoreBrowserSearchSpec { Query = new FileQuery[] { new FolderFileQuery() } });
            foreach (var folder in folders.File)
            {
                results.AddRange(SearchDatastoreSubFolders(folders.FolderPath + folder.Path, searchSpec));
            }

            return results.ToArray();
        }
    }
}
