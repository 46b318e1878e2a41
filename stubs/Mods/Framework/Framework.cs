// Stands in for the "GK2 Mod Framework" (ru.garsatro.gk2.framework), another author's BepInEx mod that can't be had
// here: a small working replacement with only what GK2 Co-op reads (src/CoopChecks.cs FrameworkMods.FromApi: the
// static GK2.Framework.FrameworkApi.Mods, each registration with its Metadata (Id, Name, Version) and its Instance).
// How it finds its mods here: at start it loads each <game folder>/GK2Framework/mods/*.dll and registers one
// instance of every FrameworkMod type in it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;

namespace GK2.Framework
{
    [BepInPlugin("ru.garsatro.gk2.framework", "GK2 Mod Framework", "1.0.0")]
    public class FrameworkPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var folder = Path.Combine(Paths.GameRootPath, "GK2Framework", "mods");
            if (!Directory.Exists(folder)) return;
            foreach (var file in Directory.GetFiles(folder, "*.dll"))
                foreach (var type in Assembly.LoadFrom(file).GetTypes().Where(t => typeof(FrameworkMod).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var mod = (FrameworkMod)Activator.CreateInstance(type);
                    FrameworkApi.mods.Add(new Registration { Metadata = mod.Metadata, Instance = mod });
                    Logger.LogInfo($"Registered {mod.Metadata.Name} {mod.Metadata.Version} ({mod.Metadata.Id}).");
                }
        }
    }

    /// <summary>A mod the framework loads: a type of this kind in a dll of its mods folder.</summary>
    public abstract class FrameworkMod
    {
        public abstract ModMetadata Metadata { get; }
    }

    public class ModMetadata
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
    }

    public class Registration
    {
        public ModMetadata Metadata { get; set; }
        public FrameworkMod Instance;
    }

    public static class FrameworkApi
    {
        internal static readonly List<Registration> mods = new List<Registration>();
        public static IReadOnlyList<Registration> Mods => mods;
    }
}
