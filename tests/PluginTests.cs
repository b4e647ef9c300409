/*
 * Tests plugin startup and the start script's tolerance of unreadable lines, reading results from
 * the captured log and from the host's scene.
 */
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
            // Both static states are cleared first, so the asserts see only what this one
            // AddComponent call produced and no leftovers from earlier tests in the same process.
            OtherLoader.OtherLoader.DirectLoads.Clear();
            OriginsStaffsPlugin.Logger = null;
            // Adding the component is the only trigger; its startup is expected to set the logger,
            // apply the patch and queue exactly one direct load.
            new GameObject("BepInEx").AddComponent<OriginsStaffsPlugin>();

            Assert.Equal("OriginsStaffs", OriginsStaffsPlugin.Logger.SourceName);
            Assert.Contains("[Harmony] SoldaNex.OriginsStaffs patched OriginsStaffs", Log);
            var load = Assert.Single(OtherLoader.OtherLoader.DirectLoads);
            Assert.Equal("SoldaNex.OriginsStaffs", load.Guid);
            Assert.Equal(new[] { "origins_staffs" }, load.Bundles);
            Assert.Equal(Path.GetDirectoryName(typeof(OriginsStaffsPlugin).Assembly.Location), load.Folder);
        }

        [Fact]
        public void TheStartSaysWhichLineItCannotReadAndGoesOn()
        {
            // Three of the four lines are expected to be reported, yet the last still spawns the
            // fire staff, so reading continues past each bad line.
            Play("spawn water\ntrigger\nsosig a b\nspawn fire");

            Assert.Equal(3, Count("cannot read: "));
            Assert.Contains("cannot read: sosig a b", Log);
            Assert.Empty(H.Sosigs);
            Assert.Equal("FireStaff(Clone)", H.Staff.name);
        }
    }
}
