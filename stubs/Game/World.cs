// Stand-in for the game's run, players and spawning (Il2CppContent.Scripts, Il2CppMultiplayer):
// the run start, the local player taking items, the coop players and their item RPC, the run
// timer and the pickup spawner. The methods marked NoInlining are the ones Harmony hooks patch.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppContent.Scripts.Data_Management.Stages;
using UnityEngine;

namespace Il2CppContent.Scripts.Instances.Entities.Allies.Players
{
    public sealed class Player : MonoBehaviour
    {
        /// <summary>The item takes effect on the player for the given seconds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddItem(ItemSo item, float duration) => ActiveItem = item;

        public ItemSo ActiveItem { get; private set; }
    }
}

namespace Il2CppMultiplayer.Scripts.Instances
{
    public sealed class CoopPlayer : MonoBehaviour
    {
        private readonly HashSet<ItemSo.ItemBehaviour> _active = new();

        public bool IsLocalPlayer;
        public uint IngamePlayerID;

        public bool HasActiveItem(ItemSo.ItemBehaviour behaviour) => _active.Contains(behaviour);

        /// <summary>The network changes an item's state on this player, without the local application.</summary>
        public void SetItemActive(ItemSo.ItemBehaviour behaviour, bool active)
        {
            if (active) _active.Add(behaviour);
            else _active.Remove(behaviour);
        }

        /// <summary>RPC received on this machine: an item was given to the player with that ID.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcApplyItem(ItemSo.ItemBehaviour behaviour, uint ingamePlayerID) =>
            FindObjectsOfType<CoopPlayer>().FirstOrDefault(p => p.IngamePlayerID == ingamePlayerID)
                ?.SetItemActive(behaviour, true);
    }
}

namespace Il2CppContent.Scripts.Zenject.Systems
{
    public sealed class RunSystem
    {
        public StageSo Stage { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartRun(StageSo stage) => Stage = stage;
    }

    public sealed class RunTimer : MonoBehaviour
    {
        public float ElapsedTime { get; private set; }
        public bool Running { get; private set; }

        public void Begin() { ElapsedTime = 0f; Running = true; }
        public void EndGame() => Running = false;

        /// <summary>The host advances the run by a frame of game time.</summary>
        public void Tick(float seconds)
        {
            if (Running) ElapsedTime += seconds;
        }
    }

    /// <summary>A pickup lying in the world.</summary>
    public sealed class WorldPickup : MonoBehaviour
    {
        public PickupSo Pickup;
    }

    public sealed class PickupSpawner : MonoBehaviour
    {
        public WorldPickup Spawn(PickupSo pickup, Vector3 position)
        {
            var go = new GameObject("Pickup " + pickup.pickupName);
            go.transform.position = position;
            var placed = go.AddComponent<WorldPickup>();
            placed.Pickup = pickup;
            return placed;
        }
    }

    public sealed class SpawnerSystem
    {
        public PickupSpawner pickupSpawner;
        public PickupSpawner GetPickupSpawner() => pickupSpawner;
    }
}
