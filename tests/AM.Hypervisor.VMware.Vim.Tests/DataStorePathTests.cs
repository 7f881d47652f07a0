/*
 * Checks that a bracketed data store path splits into a store name and a relative path, and that
 * Combine joins those parts back. It also checks that text without brackets is rejected with
 * ArgumentException.
 */
using System;
using AutomationMachine.Hypervisor.Entities;
using Xunit;

namespace AM.Hypervisor.VMware.Vim.Tests
{
    public class DataStorePathTests
    {
        [Fact]
        public void ParsesAndCombinesDataStorePaths()
        {
            var path = new DataStorePath("[ds1] disks/old/");
            Assert.Equal("ds1", path.DataStore);
            // The trailing slash of "disks/old/" is dropped, and a bare "[ds1]" leaves an empty
            // relative path.
            Assert.Equal("disks/old", path.RelativePath);
            Assert.Equal(string.Empty, new DataStorePath("[ds1]").RelativePath);
            Assert.Equal("[ds1] disks/old/a.vmdk", DataStorePath.Combine("ds1", "disks/old", "a.vmdk"));
            Assert.Throws<ArgumentException>(() => new DataStorePath("ds1 disks"));
        }
    }
}
