using Il2CppContent.Host;
using MelonLoader;
using SwarmKit.MenuFx;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SwarmKit.MenuFx.Tests;

/// <summary>
/// One game session as the example runs it: a fresh scene, saved preferences in a UserData folder of
/// its own, the mod loaded by MelonInfo with its hooks, and the console log captured.
/// </summary>
internal sealed class ModRun : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new();
    private readonly string _userData = Directory.CreateTempSubdirectory("menufx").FullName;

    public readonly GameScene Scene;

    public ModRun(string preferences = "", bool debug = false)
    {
        Console.SetOut(_log);
        MelonDebug.Enabled = debug;
        File.WriteAllText(Path.Combine(_userData, "MelonPreferences.cfg"), "[SwarmKit_MenuFx]\n" + preferences);
        Scene = GameScene.Build();
        MelonHost.Load(typeof(MenuFxMod).Assembly, _userData);
        Scene.Frame();
    }

    public string Log => _log.ToString();

    public int Count(string text) => Log.Split(text).Length - 1;

    public MelonPreferences_Entry<T> Entry<T>(string id) =>
        (MelonPreferences_Entry<T>)MelonPreferences.GetCategory("SwarmKit_MenuFx").Entries.Single(e => e.Identifier == id);

    public static Transform? Layer(string name) =>
        Object.FindObjectsOfType<Transform>(true).FirstOrDefault(t => t.name == name);

    /// <summary>The pieces of a layer that are on screen, by name.</summary>
    public static T[] Pieces<T>(string layer, string piece) where T : Graphic =>
        Layer(layer)?.GetComponentsInChildren<T>().Where(g => g.name == piece).ToArray() ?? [];

    public static Image[] Pieces(string layer, string piece) => Pieces<Image>(layer, piece);

    public void Dispose()
    {
        MelonHost.Quit();
        Console.SetOut(_console);
        Directory.Delete(_userData, true);
    }
}
