/*
 * Splits a bracketed datastore path into a store name and a slash-trimmed relative path, and
 * builds such paths back from parts.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace AutomationMachine.Hypervisor.Entities
{
    /// <summary>
    /// A path on a datastore, written as "[dataStore] relative/path".
    /// </summary>
    public class DataStorePath
    {
        public DataStorePath(string path)
        {
            // The lazy group stops at the first ']': "[ds1] vm01/vm01.vmx/" gives DataStore "ds1"
            // and RelativePath "vm01/vm01.vmx", while null, "ds1" or "[]" throw.
            var match = Regex.Match(path ?? string.Empty, @"^\[(.+?)\]\s*(.*)$");
            if (!match.Success)
            {
                throw new ArgumentException("Invalid datastore path \"" + path + "\".", nameof(path));
            }

            DataStore = match.Groups[1].Value;
            RelativePath = match.Groups[2].Value.Trim().Trim('/');
        }

        public string DataStore { get; }

        public string RelativePath { get; }

        public static string Combine(string dataStore, params string[] parts)
        {
            return "[" + dataStore + "] " + string.Join("/", parts.Select(p => p.Trim('/')));
        }
    }
}
