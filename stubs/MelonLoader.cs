// Stand-in for MelonLoader: the mod base class, MelonInfo, the logger, preferences read from
// UserData/MelonPreferences.cfg (TOML), and the loader that creates a mod, patches it and drives it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public abstract class MelonMod
    {
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        /// <summary>
        /// Writes plain text to standard output in this stub, whereas MelonLoader's logger also
        /// adds a timestamp and the mod's name and writes to its log file.
        /// </summary>
        public static void Msg(string text) => Console.WriteLine(text);
        public static void Error(string text) => Console.WriteLine("[ERROR] " + text);
    }

    public static class MelonDebug
    {
        /// <summary>MelonLoader's debug mode, which the host turns on (--melonloader.debug).</summary>
        public static bool Enabled { get; set; }
        public static bool IsEnabled() => Enabled;
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
    }

    public sealed class MelonPreferences_Category
    {
        internal TomlTable Saved;

        public string Identifier { get; internal set; }
        public string DisplayName { get; set; }
        public List<MelonPreferences_Entry> Entries { get; } = new();

        /// <summary>Creates the entry, or returns it if it exists; a value saved in the file wins over the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
            string description = null)
        {
            if (Entries.FirstOrDefault(e => e.Identifier == identifier) is MelonPreferences_Entry<T> existing) return existing;
            var entry = new MelonPreferences_Entry<T>
            {
                Identifier = identifier, DisplayName = display_name ?? identifier, Description = description,
                Value = default_value
            };
            if (Saved != null && Saved.TryGetValue(identifier, out TomlValue saved))
            {
                try { entry.Value = TomletMain.To<T>(saved); }
                catch (Exception e) { MelonLogger.Error($"{Identifier}.{identifier}: {e.Message}"); }
            }
            Entries.Add(entry);
            return entry;
        }
    }

    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> Categories = new();

        /// <summary>The preferences file; the loader points it at the game's UserData folder.</summary>
        internal static string FilePath = Path.Combine("UserData", "MelonPreferences.cfg");

        /// <summary>
        /// This stub only reads the file, parsing it again for each new category, and never writes
        /// it, whereas MelonLoader also saves categories and their entries back to
        /// MelonPreferences.cfg.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            if (Categories.TryGetValue(identifier, out var category)) return category;
            category = new MelonPreferences_Category { Identifier = identifier, DisplayName = display_name ?? identifier };
            if (File.Exists(FilePath))
            {
                TomlDocument document = TomlParser.ParseFile(FilePath);
                if (document.ContainsKey(identifier)) category.Saved = document.GetSubTable(identifier);
            }
            return Categories[identifier] = category;
        }

        public static MelonPreferences_Category GetCategory(string identifier) => Categories.GetValueOrDefault(identifier);

        internal static void Reset() => Categories.Clear();
    }

    /// <summary>
    /// The loader's part: finds the mod of an assembly by its MelonInfo, creates it, applies the
    /// assembly's Harmony patches (once per process), then drives the mod's lifecycle.
    /// </summary>
    public static class MelonHost
    {
        private static readonly List<MelonMod> Loaded = new();
        private static readonly HashSet<Assembly> Patched = new();

        public static MelonMod Load(Assembly assembly, string userDataDirectory = "UserData")
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException($"{assembly.GetName().Name} has no MelonInfo.");
            MelonPreferences.Reset();
            MelonPreferences.FilePath = Path.Combine(userDataDirectory, "MelonPreferences.cfg");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType, nonPublic: true);
            mod.HarmonyInstance = new HarmonyLib.Harmony(info.Name);
            // PatchAll runs only on the first Load of an assembly in this process, so a later Load
            // of the same assembly relies on patches that the earlier Harmony instance already
            // applied.
            if (Patched.Add(assembly)) mod.HarmonyInstance.PatchAll(assembly);
            MelonLogger.Msg($"{info.Name} v{info.Version} by {info.Author} loaded.");
            Loaded.Add(mod);
            mod.OnInitializeMelon();
            return mod;
        }

        public static void Update()
        {
            foreach (var mod in Loaded.ToArray()) mod.OnUpdate();
        }

        public static void Quit()
        {
            foreach (var mod in Loaded.ToArray()) mod.OnDeinitializeMelon();
            Loaded.Clear();
        }
    }
}
