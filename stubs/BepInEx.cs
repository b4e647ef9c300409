// Stand-ins for the BepInEx loader (BepInEx, BepInEx.Logging), the OtherLoader mod (OtherLoader)
// and the loader's own Harmony entry point (HarmonyLib), which hands on to the real Lib.Harmony.
extern alias LibHarmony;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Logging
{
    /// <summary>
    /// ManualLogSource here only keeps its name, while BepInEx's own class also has methods such as
    /// LogInfo and LogError for writing messages.
    /// </summary>
    public class ManualLogSource
    {
        public readonly string SourceName;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
    }
}

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public readonly string DependencyGUID, MinimumVersion;
        public BepInDependency(string guid, string minimumVersion) { DependencyGUID = guid; MinimumVersion = minimumVersion; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public readonly string ProcessName;
        public BepInProcess(string processName) { ProcessName = processName; }
    }

    // A plug-in's log is named after its BepInPlugin.
    public class BaseUnityPlugin : MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; private set; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(meta.Name);
        }
    }
}

namespace OtherLoader
{
    public class OtherLoader
    {
        public class DirectLoad
        {
            public string Folder, Guid;
            public string[] Bundles;
        }

        /// <summary>What was registered, and where: the bundles the host may load.</summary>
        public static readonly List<DirectLoad> DirectLoads = new List<DirectLoad>();

        public static void RegisterDirectLoad(string folderPath, string guid, string dependancy, string loadFirst, string loadAny, string loadLast)
        {
            string[] bundles = new[] { loadFirst, loadAny, loadLast }.SelectMany(b => b.Split(','))
                .Select(b => b.Trim()).Where(b => b.Length > 0).ToArray();
            DirectLoads.Add(new DirectLoad { Folder = folderPath, Guid = guid, Bundles = bundles });
            Debug.Log("[OtherLoader] " + guid + " registered " + string.Join(", ", bundles) + " from " + folderPath);
        }
    }
}

namespace HarmonyLib
{
    public class Harmony
    {
        // The loader's own shortcut: the real Harmony under this id patches the whole assembly.
        public static void CreateAndPatchAll(Assembly assembly, string harmonyInstanceId)
        {
            // Lib.Harmony's CreateAndPatchAll returns the Harmony instance and makes up an id when
            // given null, but this one returns nothing and passes the id on unchanged.
            var harmony = new LibHarmony::HarmonyLib.Harmony(harmonyInstanceId);
            harmony.PatchAll(assembly);
            Debug.Log("[Harmony] " + harmonyInstanceId + " patched " + assembly.GetName().Name + ": "
                + harmony.GetPatchedMethods().Count() + " method(s)");
        }
    }
}
