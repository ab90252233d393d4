/*
 * Access to the running game: its systems through the scene's Zenject container, the local player,
 * whether the run is a coop one, the spawner and the run timer.
 */
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Zenject.Systems;
using Il2CppMultiplayer.Scripts.Instances;
using UnityEngine;
using Zenject;
using Object = UnityEngine.Object;

namespace SwarmKit.Services;

public static class Game
{
    /// <summary>The game's instance of T in the loaded scene's container, or null outside a scene.</summary>
    public static T? Resolve<T>() where T : class => Object.FindObjectOfType<SceneContext>()?.Container.TryResolve<T>();

    public static Player? LocalPlayer => Resolve<Player>() ?? Object.FindObjectOfType<Player>();

    /// <summary>A coop run has coop players in the scene.</summary>
    public static bool IsCoop => Object.FindObjectOfType<CoopPlayer>() != null;

    public static SpawnerSystem? Spawner => Resolve<SpawnerSystem>();

    public static RunTimer? Timer => Resolve<RunTimer>() ?? Object.FindObjectOfType<RunTimer>();
}

public static class GameObjectExtensions
{
    /// <summary>Destroys the object while it is alive; does nothing on null or an object already destroyed.</summary>
    public static void SafeDestroy(this GameObject? gameObject)
    {
        if (gameObject != null && gameObject)
        {
            Object.Destroy(gameObject);
        }
    }
}
