/*
 * Plugin entry point: on Awake it keeps the logger, applies all Harmony patches in this assembly,
 * and registers the folder holding the plugin DLL with OtherLoader for the origins_staffs asset
 * bundle.
 */
using System.ComponentModel;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using FistVR;
using HarmonyLib;
using OtherLoader;

namespace SoldaNex.OriginsStaffs {
	[BepInDependency("h3vr.otherloader", "1.3.0")]
	[BepInProcess("h3vr.exe")]
	[Description("Built with MeatKit")]
	[BepInPlugin("SoldaNex.OriginsStaffs", "OriginsStaffs", "0.2.0")]
	public class OriginsStaffsPlugin : BaseUnityPlugin {
		internal static ManualLogSource Logger;

		/// <summary>
		/// The folder holding this DLL; LoadAssets passes it to OtherLoader as the load location.
		/// </summary>
		private static readonly string BasePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

		private void Awake() {
			Logger = base.Logger;
			LoadAssets();
		}

		private void LoadAssets() {
			Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly(), "SoldaNex.OriginsStaffs");
			OtherLoader.OtherLoader.RegisterDirectLoad(BasePath, "SoldaNex.OriginsStaffs", "", "", "origins_staffs", "");
		}
	}
}
