/*
 * Base of the SwarmKit mods. It turns MelonLoader's lifecycle into the mod's own: OnModInitialize
 * at load, OnGameReady once the game's data are there, OnModUpdate every frame, OnRunStarted at
 * each run start (through a Harmony postfix on the game's run start) and OnModShutdown at unload.
 */
using HarmonyLib;
using Il2CppContent.Scripts.Data_Management.Stages;
using Il2CppContent.Scripts.Zenject.Systems;
using MelonLoader;
using SwarmKit.Data.Services;

namespace SwarmKit;

public abstract class SwarmKitMod : MelonMod
{
    /// <summary>Every loaded SwarmKit mod, told of each run start.</summary>
    private static readonly List<SwarmKitMod> Loaded = [];

    /// <summary>Set on the first frame where the game's pickup database is found.</summary>
    private bool _gameReady;

    public override void OnInitializeMelon()
    {
        Loaded.Add(this);
        OnModInitialize();
    }

    public override void OnUpdate()
    {
        if (!_gameReady && GameDb.Pickups != null)
        {
            _gameReady = true;
            OnGameReady();
        }
        OnModUpdate();
    }

    public override void OnDeinitializeMelon()
    {
        Loaded.Remove(this);
        OnModShutdown();
    }

    protected virtual void OnModInitialize() { }
    protected virtual void OnGameReady() { }
    protected virtual void OnModUpdate() { }
    protected virtual void OnRunStarted(StageSo stage) { }
    protected virtual void OnModShutdown() { }

    [HarmonyPatch(typeof(RunSystem), nameof(RunSystem.StartRun))]
    private static class RunStartPatch
    {
        private static void Postfix(StageSo stage)
        {
            foreach (SwarmKitMod mod in Loaded.ToArray())
            {
                mod.OnRunStarted(stage);
            }
        }
    }
}
