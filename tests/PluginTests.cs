using System.IO;
using SoldaNex.OriginsStaffs;
using UnityEngine;
using Xunit;

namespace OriginsStaffs.Tests
{
    public class PluginTests : HostTest
    {
        [Fact]
        public void LoadingThePluginSetsItsLoggerPatchesAndRegistersTheBundle()
        {
            OtherLoader.OtherLoader.DirectLoads.Clear();
            OriginsStaffsPlugin.Logger = null;
            new GameObject("BepInEx").AddComponent<OriginsStaffsPlugin>();

            Assert.Equal("OriginsStaffs", OriginsStaffsPlugin.Logger.SourceName);
            Assert.Contains("[Harmony] SoldaNex.OriginsStaffs patched OriginsStaffs", Log);
            var load = Assert.Single(OtherLoader.OtherLoader.DirectLoads);
            Assert.Equal("SoldaNex.OriginsStaffs", load.Guid);
            Assert.Equal(new[] { "origins_staffs" }, load.Bundles);
            Assert.Equal(Path.GetDirectoryName(typeof(OriginsStaffsPlugin).Assembly.Location), load.Folder);
        }
    }
}
